/*
 * Bindable model pairing a verification kind, vehicle or driving license, with its display name;
 * both setters notify only when the value changes.
 */
using System;
using Prism.Mvvm;

namespace CarInfo.Models
{
    public enum VerificationType
    {
        Vehicle,
        DrivingLicense
    }


    public class VerificationMode : BindableBase
    {
        private VerificationType _type;
        public VerificationType Type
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
