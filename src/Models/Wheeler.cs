using System;
using Prism.Mvvm;

namespace CarInfo.Models
{
    public enum WheelerType
    {
        /// <summary>
        /// Numbering starts at 1, so TwoWheelers is 2 and an unset WheelerType, whose value is 0,
        /// matches no member.
        /// </summary>
        FourWheelers=1,
        TwoWheelers
    }


    public class Wheeler : BindableBase
    {
        private WheelerType _type;
        public WheelerType Type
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
    }

}
