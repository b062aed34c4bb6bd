// Stand-in for Prism.Forms (Prism is not served here): PrismApplicationBase, INavigationService and
// IContainerRegistry with only the members CarInfo calls, and the page navigation behind them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://prismlibrary.com", "Prism")]

namespace Prism
{
    /// <summary>
    /// An Application that registers the app's pages, then calls OnInitialized.
    /// </summary>
    public abstract class PrismApplicationBase : Application
    {
        readonly PageNavigationService _navigationService;

        protected INavigationService NavigationService => _navigationService;

        protected PrismApplicationBase()
        {
            _navigationService = new PageNavigationService(this);
            RegisterTypes(_navigationService);
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView>() where TView : Page;

        void RegisterForNavigation<TView, TViewModel>() where TView : Page;
    }
}

namespace Prism.Navigation
{
    public interface INavigationService
    {
        Task NavigateAsync(string name);
    }

    /// <summary>
    /// "A/B" makes A the application's MainPage and pushes B onto it; a single name is pushed
    /// onto the current NavigationPage. Constructors that take an INavigationService get this
    /// one, and the registered view model becomes the page's BindingContext.
    /// </summary>
    class PageNavigationService : INavigationService, IContainerRegistry
    {
        readonly Application _application;
        readonly Dictionary<string, (Type View, Type ViewModel)> _pages = new Dictionary<string, (Type, Type)>();

        public PageNavigationService(Application application)
        {
            _application = application;
        }

        public void RegisterForNavigation<TView>() where TView : Page
        {
            _pages[typeof(TView).Name] = (typeof(TView), null);
        }

        public void RegisterForNavigation<TView, TViewModel>() where TView : Page
        {
            _pages[typeof(TView).Name] = (typeof(TView), typeof(TViewModel));
        }

        public async Task NavigateAsync(string name)
        {
            var names = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length > 1 || _application.MainPage == null)
            {
                _application.MainPage = CreatePage(names[0]);
                names = names.Skip(1).ToArray();
            }
            foreach (var next in names)
            {
                await ((NavigationPage)_application.MainPage).PushAsync(CreatePage(next));
            }
        }

        Page CreatePage(string name)
        {
            if (!_pages.TryGetValue(name, out var registration))
            {
                throw new ArgumentException($"No page is registered for navigation as '{name}'", nameof(name));
            }
            var page = (Page)Create(registration.View);
            if (registration.ViewModel != null)
            {
                page.BindingContext = Create(registration.ViewModel);
            }
            return page;
        }

        object Create(Type type)
        {
            var constructor = type.GetConstructors()
                .Where(c => c.GetParameters().All(p => p.ParameterType == typeof(INavigationService)))
                .OrderByDescending(c => c.GetParameters().Length)
                .First();
            return constructor.Invoke(constructor.GetParameters().Select(p => (object)this).ToArray());
        }
    }
}
