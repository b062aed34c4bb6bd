/*
 * Turns seven of the web view's own events into bindable ICommand properties, so a view model can
 * react to navigation and other changes without code-behind. The constructor subscribes one
 * handler per event. Each handler wraps the sender and event args in a WebViewClass. It then
 * executes the matching command with that wrapper, but only when the command is set and its
 * CanExecute accepts the raw args. Commands are read at the moment an event fires, so they can be
 * bound or replaced at any time after construction.
 */
using Xamarin.Forms;
using System.Windows.Input;

namespace CarInfo.Controls
{
    public class CustomWebView : WebView
    {
        /// <summary>
        /// The handlers are attached once per instance and are not detached in this class; they
        /// reach the commands only through this control's properties.
        /// </summary>
        public CustomWebView()
        {
            // CanExecute is given the bare event args, while Execute receives the WebViewClass
            // wrapper, so a command sees two different parameter shapes.
            Navigated += (s, e) =>
            {
                var webViewClass = new WebViewClass()
                {
                    sender = s,
                    e = e
                };
                // With no command set, ?. yields null and ?? false turns that into a skip, so an
                // unbound event does nothing.
                if (NavigatedCommand?.CanExecute(e) ?? false)
                {
                    NavigatedCommand.Execute(webViewClass);
                }
            };

            // The args here are WebNavigatingEventArgs; the command runs synchronously inside the
            // event, so it can set Cancel on the wrapped e before returning.
            Navigating += (s, e) =>
            {
                var webViewClass = new WebViewClass()
                {
                    sender = s,
                    e = e
                };
                if (NavigatingCommand?.CanExecute(e) ?? false)
                {
                    NavigatingCommand.Execute(webViewClass);
                }
            };

            // Adding a direct child raises both ChildAdded and DescendantAdded, while an element
            // added deeper in the tree raises only DescendantAdded.
            DescendantAdded += (s, e) =>
            {
                var webViewClass = new WebViewClass()
                {
                    sender = s,
                    e = e
                };
                if (DescendantAddedCommand?.CanExecute(e) ?? false)
                {
                    DescendantAddedCommand.Execute(webViewClass);
                }
            };

            ChildAdded += (s, e) =>
            {
                var webViewClass = new WebViewClass()
                {
                    sender = s,
                    e = e
                };
                if (ChildAddedCommand?.CanExecute(e) ?? false)
                {
                    ChildAddedCommand.Execute(webViewClass);
                }
            };

            // ChildrenReordered passes plain EventArgs, so the wrapper's e carries no data.
            ChildrenReordered += (s, e) =>
            {
                var webViewClass = new WebViewClass()
                {
                    sender = s,
                    e = e
                };
                if (ChildrenReorderedCommand?.CanExecute(e) ?? false)
                {
                    ChildrenReorderedCommand.Execute(webViewClass);
                }
            };

            // Fires for every bindable property change on this control, including the command
            // properties themselves. For example, assigning PropertyChangedCommand stores it
            // before the event fires, so that command runs once for its own assignment if
            // CanExecute allows.
            PropertyChanged += (s, e) =>
            {
                var webViewClass = new WebViewClass()
                {
                    sender = s,
                    e = e
                };
                if (PropertyChangedCommand?.CanExecute(e) ?? false)
                {
                    PropertyChangedCommand.Execute(webViewClass);
                }
            };

            // Unfocused passes FocusEventArgs, whose IsFocused is false for this event.
            Unfocused += (s, e) =>
            {
                var webViewClass = new WebViewClass()
                {
                    sender = s,
                    e = e
                };
                if (UnfocusedCommand?.CanExecute(e) ?? false)
                {
                    UnfocusedCommand.Execute(webViewClass);
                }
            };
        }

        /// <summary>
        /// Each command property defaults to null and has no change callback; the constructor's
        /// handlers read its current value when their event fires.
        /// </summary>
        public static readonly BindableProperty NavigatedCommandProperty = BindableProperty.Create("NavigatedCommand", typeof(ICommand), typeof(CustomWebView), null);
        public ICommand NavigatedCommand
        {
            get => (ICommand)GetValue(NavigatedCommandProperty);
            set => SetValue(NavigatedCommandProperty, value);
        }

        public static readonly BindableProperty NavigatingCommandProperty = BindableProperty.Create("NavigatingCommand", typeof(ICommand), typeof(CustomWebView), null);
        public ICommand NavigatingCommand
        {
            get => (ICommand)GetValue(NavigatingCommandProperty);
            set => SetValue(NavigatingCommandProperty, value);
        }

        public static readonly BindableProperty DescendantAddedProperty = BindableProperty.Create("DescendantAddedCommand", typeof(ICommand), typeof(CustomWebView), null);
        public ICommand DescendantAddedCommand
        {
            get => (ICommand)GetValue(DescendantAddedProperty);
            set => SetValue(DescendantAddedProperty, value);
        }

        public static readonly BindableProperty ChildAddedProperty = BindableProperty.Create("ChildAddedCommand", typeof(ICommand), typeof(CustomWebView), null);
        public ICommand ChildAddedCommand
        {
            get => (ICommand)GetValue(ChildAddedProperty);
            set => SetValue(ChildAddedProperty, value);
        }

        public static readonly BindableProperty PropertyChangedProperty = BindableProperty.Create("PropertyChangedCommand", typeof(ICommand), typeof(CustomWebView), null);
        public ICommand PropertyChangedCommand
        {
            get => (ICommand)GetValue(PropertyChangedProperty);
            set => SetValue(PropertyChangedProperty, value);
        }

        public static readonly BindableProperty ChildrenReorderedProperty = BindableProperty.Create("ChildrenReorderedCommand", typeof(ICommand), typeof(CustomWebView), null);
        public ICommand ChildrenReorderedCommand
        {
            get => (ICommand)GetValue(ChildrenReorderedProperty);
            set => SetValue(ChildrenReorderedProperty, value);
        }

        public static readonly BindableProperty UnfocusedProperty = BindableProperty.Create("UnfocusedCommand", typeof(ICommand), typeof(CustomWebView), null);
        public ICommand UnfocusedCommand
        {
            get => (ICommand)GetValue(UnfocusedProperty);
            set => SetValue(UnfocusedProperty, value);
        }
    }

    /// <summary>
    /// The parameter passed to each Execute call: the object that raised the event and its untyped
    /// args, under the lowercase names sender and e that a command reads.
    /// </summary>
    public class WebViewClass
    {
        public object sender { get; set; }
        public object e { get; set; }
    }
}
