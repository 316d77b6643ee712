// Stands in for Transitions.Transition of the Transitions library (dot-net-transitions): animates
// numeric properties of objects (a control's Left, Width, Height ...) from their current values to
// the given ones over the transition type's duration, on a Windows Forms timer of the thread that
// runs it, and raises TransitionCompletedEvent when the values are reached. A transition that starts
// takes its properties over from the transitions still running, as the library's manager does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace Transitions
{
    public class Transition
    {
        public class Args : EventArgs
        {
        }

        private class TransitionedProperty
        {
            public object Target;
            public PropertyInfo Property;
            public double Start;
            public double End;
        }

        private readonly ITransitionType _type;
        private readonly List<TransitionedProperty> _properties = new List<TransitionedProperty>();
        private static readonly List<Transition> _running = new List<Transition>();
        private Timer _timer;
        private DateTime _started;

        public event EventHandler<Args> TransitionCompletedEvent;

        public Transition(ITransitionType transitionType)
        {
            _type = transitionType;
        }

        /// <summary>
        /// Adds a property of target to animate to destinationValue.
        /// </summary>
        public void add(object target, string strPropertyName, object destinationValue)
        {
            PropertyInfo property = target.GetType().GetProperty(strPropertyName);
            if (property == null)
                throw new Exception("Object: " + target + " does not have the property: " + strPropertyName);
            _properties.Add(new TransitionedProperty
            {
                Target = target,
                Property = property,
                End = Convert.ToDouble(destinationValue)
            });
        }

        /// <summary>
        /// Starts the animation from the properties' current values.
        /// </summary>
        public void run()
        {
            lock (_running)
            {
                foreach (Transition t in _running)
                    t._properties.RemoveAll(o => _properties.Exists(p => p.Target == o.Target && p.Property.Name == o.Property.Name));
                _running.Add(this);
            }
            foreach (TransitionedProperty p in _properties)
                p.Start = Convert.ToDouble(p.Property.GetValue(p.Target, null));
            _started = DateTime.Now;
            _timer = new Timer();
            _timer.Interval = 15;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            bool completed;
            double fraction = _type.GetFraction((int)(DateTime.Now - _started).TotalMilliseconds, out completed);
            if (completed)
                fraction = 1.0;
            foreach (TransitionedProperty p in _properties)
            {
                double value = p.Start + (p.End - p.Start) * fraction;
                p.Property.SetValue(p.Target, Convert.ChangeType(Math.Round(value), p.Property.PropertyType), null);
            }
            if (completed)
            {
                _timer.Stop();
                _timer.Dispose();
                lock (_running)
                    _running.Remove(this);
                if (TransitionCompletedEvent != null)
                    TransitionCompletedEvent(this, new Args());
            }
        }
    }
}
