/*
 * Bindable model pairing a registration kind, registered or temporary, with a display name and a
 * value string; each setter notifies only on change, via Prism's SetProperty.
 */
using System;
using Prism.Mvvm;

namespace CarInfo.Models
{
    public enum RegistrationType
    {
        Registered,
        Temporary
    }


    public class RegistrationMode : BindableBase
    {
        private RegistrationType _type;
        public RegistrationType Type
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
