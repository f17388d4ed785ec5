// Stand-in for Silverlight's runtime: Deployment.Current.Dispatcher, which runs the actions it is
// given in order on one thread of its own, as the UI thread would.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows
{
    public class Deployment
    {
        private static readonly Deployment current = new Deployment();
        private readonly Threading.Dispatcher dispatcher = new Threading.Dispatcher();

        public static Deployment Current
        {
            get { return current; }
        }

        public Threading.Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> actions = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "Dispatcher";
            thread.Start();
        }

        public void BeginInvoke(Action action)
        {
            actions.Add(action);
        }

        private void Run()
        {
            foreach (Action action in actions.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception on the UI thread would reach the application's handler; here it
                    // is printed and the thread goes on.
                    Console.Error.WriteLine("Dispatcher: " + e);
                }
            }
        }
    }
}
