// Stand-in for the Xamarin.CommunityToolkit package: EventToCommandBehavior. Subscribes (by
// reflection) to the event named EventName on the element it is attached to and runs Command
// with CommandParameter, or with the event args when no parameter is given. Its BindingContext
// follows the element's, so bindings on the behavior resolve against the element's context.
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Behaviors")]

namespace Xamarin.CommunityToolkit.Behaviors
{
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty EventNameProperty = BindableProperty.Create(
            nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null,
            propertyChanged: (b, o, n) => ((EventToCommandBehavior)b).Resubscribe());

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        private static readonly MethodInfo HandlerMethod =
            typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEventRaised));

        private VisualElement element;
        private EventInfo subscribedEvent;
        private Delegate subscribedHandler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            element = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnElementBindingContextChanged;
            Resubscribe();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            Unsubscribe();
            bindable.BindingContextChanged -= OnElementBindingContextChanged;
            BindingContext = null;
            element = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnElementBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = ((BindableObject)sender).BindingContext;
        }

        private void Resubscribe()
        {
            Unsubscribe();
            if (element == null || string.IsNullOrWhiteSpace(EventName))
            {
                return;
            }

            var eventInfo = element.GetType().GetRuntimeEvent(EventName);
            if (eventInfo == null)
            {
                throw new ArgumentException($"EventToCommandBehavior: no event named '{EventName}' on {element.GetType().Name}.");
            }

            // (object, EventArgs) binds to any EventHandler<TArgs> by parameter contravariance.
            var handler = HandlerMethod.CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(element, handler);
            subscribedEvent = eventInfo;
            subscribedHandler = handler;
        }

        private void Unsubscribe()
        {
            if (subscribedEvent != null && element != null)
            {
                subscribedEvent.RemoveEventHandler(element, subscribedHandler);
            }
            subscribedEvent = null;
            subscribedHandler = null;
        }

        private void OnEventRaised(object sender, EventArgs eventArgs)
        {
            var command = Command;
            if (command == null)
            {
                return;
            }

            // With no CommandParameter the raw event args reach the command, since this stub has
            // no EventArgsConverter property, unlike the toolkit's behavior, which can convert the
            // args first.
            var parameter = CommandParameter ?? eventArgs;
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
