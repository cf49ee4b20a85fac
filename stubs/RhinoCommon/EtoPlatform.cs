// Stand-in for the Eto platform that Rhino supplies: one generic handler that keeps property
// values, with real behaviour only for the application's UI-thread queue and the web view.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;

namespace Rhino.UI
{
    public sealed class EtoPlatform : Eto.Platform
    {
        public EtoPlatform()
        {
            foreach (var type in new[]
            {
                typeof(Application.IHandler), typeof(Panel.IHandler), typeof(WebView.IHandler),
                typeof(Label.IHandler), typeof(Button.IHandler), typeof(Eto.Drawing.Font.IHandler)
            })
                Add(type, () => Handler.Create(type));
        }

        public override string ID => "RhinoStandIn";
    }

    public class Handler : DispatchProxy
    {
        private static readonly BlockingCollection<Action> Queue = new();
        private static Thread _uiThread;
        private readonly Dictionary<string, object> _values = new();
        private Type _kind;

        internal static object Create(Type kind)
        {
            var handler = DispatchProxy.Create(kind, typeof(Handler));
            ((Handler)handler)._kind = kind;
            return handler;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            if (_kind == typeof(Application.IHandler))
            {
                switch (name)
                {
                    case "Run":
                        _uiThread = Thread.CurrentThread;
                        foreach (var action in Queue.GetConsumingEnumerable()) Run(action);
                        return null;
                    case "Quit":
                        Queue.CompleteAdding();
                        return null;
                    case "AsyncInvoke":
                        Queue.Add((Action)args[0]);
                        return null;
                    case "Invoke" when Thread.CurrentThread == _uiThread:
                        ((Action)args[0])();
                        return null;
                    case "Invoke":
                        using (var done = new ManualResetEventSlim())
                        {
                            Queue.Add(() => { try { ((Action)args[0])(); } finally { done.Set(); } });
                            done.Wait();
                        }
                        return null;
                }
            }
            if (_kind == typeof(WebView.IHandler))
            {
                if (name == "set_Url") Console.WriteLine("WebView: loading {0}", args[0]);
                if (name == "ExecuteScriptAsync")
                {
                    Console.WriteLine("page> {0}", args[0]);
                    return Task.FromResult<string>(null);
                }
            }
            if (name.StartsWith("set_"))
            {
                _values[name.Substring(4)] = args[0];
                if (name == "set_Text") Console.WriteLine("{0}: {1}", _kind.DeclaringType.Name, args[0]);
                return null;
            }
            if (name.StartsWith("get_") && _values.TryGetValue(name.Substring(4), out var value)) return value;
            var type = method.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine("UI thread: {0}", ex.GetBaseException().Message); }
        }
    }
}
