using System;
using System.Globalization;

namespace CompanionKit.Core
{
    /// <summary>
    /// Parses the words after "expedition": none is the status and usage, "delay &lt;0-30&gt;"
    /// sets the return-leg delay, anything else names the trip's scene or species.
    /// </summary>
    public static class ExpeditionVerb
    {
        public const float MaxDelaySeconds = 30f;

        public enum Kind
        {
            Usage,
            Delay,
            DelayInvalid,
            Trip,
        }

        public struct Command
        {
            public Kind Kind;
            public float DelaySeconds;
            public string Target;
        }

        public static Command Parse(string[] args)
        {
            string target = args == null ? "" : string.Join(" ", args).Trim();
            if (target.Length == 0)
                return new Command { Kind = Kind.Usage };

            if (string.Equals(args[0].Trim(), "delay", StringComparison.OrdinalIgnoreCase))
            {
                float seconds;
                // Words after the number are ignored.
                if (args.Length >= 2
                    && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)
                    && seconds >= 0f && seconds <= MaxDelaySeconds)
                    return new Command { Kind = Kind.Delay, DelaySeconds = seconds };
                return new Command { Kind = Kind.DelayInvalid };
            }

            return new Command { Kind = Kind.Trip, Target = target };
        }
    }
}
