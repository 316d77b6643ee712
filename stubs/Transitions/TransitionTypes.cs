// Stands in for the transition types of the Transitions library (dot-net-transitions): how far a
// transition has gone (0 to 1) after a given time.
using System;

namespace Transitions
{
    public interface ITransitionType
    {
        double GetFraction(int elapsedMs, out bool completed);
    }

    /// <summary>
    /// Moves at a constant speed for the given time.
    /// </summary>
    public class TransitionType_Linear : ITransitionType
    {
        private readonly double _duration;

        public TransitionType_Linear(int iTransitionTime)
        {
            _duration = iTransitionTime;
        }

        public double GetFraction(int elapsedMs, out bool completed)
        {
            double t = _duration <= 0 ? 1.0 : elapsedMs / _duration;
            completed = t >= 1.0;
            return completed ? 1.0 : t;
        }
    }

    /// <summary>
    /// Speeds up for the first half of the time and slows down for the second.
    /// </summary>
    public class TransitionType_EaseInEaseOut : ITransitionType
    {
        private readonly double _duration;

        public TransitionType_EaseInEaseOut(int iTransitionTime)
        {
            _duration = iTransitionTime;
        }

        public double GetFraction(int elapsedMs, out bool completed)
        {
            double t = _duration <= 0 ? 1.0 : elapsedMs / _duration;
            completed = t >= 1.0;
            if (completed)
                return 1.0;
            return t < 0.5 ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t);
        }
    }
}
