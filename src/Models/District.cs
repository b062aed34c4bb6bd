/*
 * Bindable model for a district choice: an enum tag plus a display name and a value string, each
 * raising change notification through Prism's SetProperty only when the value actually changes.
 */
using System;
using Prism.Mvvm;

namespace CarInfo.Models
{
    /// <summary>
    /// Members are numbered from 0 in declaration order, so reordering or inserting one shifts the
    /// integer value of every member after it.
    /// </summary>
    public enum DistrictType
    {
        Abbottabad,
        Bannu,
        Battagram,
        Buner,
        Charsadda,
        Chitral,
        DeraIsmailKhan,
        Hangu,
        Haripur,
        Karak,
        Kohat,
        Kohistan,
        LakkiMarwat,
        LowerDirPATA,
        MalakandPATA,
        Mansehra,
        Mardan,
        Nowshera,
        Peshawar,
        Shangla,
        Swabi,
        Swat,
        Tank,
        TorGhar,
        UpperDir
    }


    public class District : BindableBase
    {
        private DistrictType _type;
        public DistrictType Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        private string _name;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private string _value;
        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }
    }

}
