/*
 * Base for view models; Title raises PropertyChanged through SetProperty, only when the value
 * changes.
 */
using Prism.Mvvm;
using Prism.Navigation;

namespace CarInfo.ViewModels
{
    public class ViewModelBase : BindableBase
    {
        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public ViewModelBase(INavigationService navigationService)
        {
        }
    }
}
