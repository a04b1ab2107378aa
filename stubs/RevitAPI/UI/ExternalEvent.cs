// Stand-in for Revit's API: Autodesk.Revit.UI.ExternalEvent. Revit would run the handler at its next idle moment;
// here Raise runs it at once with UIApplication.Current (the UIApplication made most recently).
namespace Autodesk.Revit.UI
{
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            _handler.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }
}
