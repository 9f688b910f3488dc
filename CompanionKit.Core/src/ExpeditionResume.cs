using System;

namespace CompanionKit.Core
{
    /// <summary>
    /// What an expedition does when the level loader resumes after a load.
    /// </summary>
    public static class ExpeditionResume
    {
        public struct State
        {
            /// <summary>1 = outbound and payload, 2 = returning home and restore.</summary>
            public int Leg;
            public string ActiveScene;
            public string HomeScene;
            public string DonorScene;
            public bool ReturnRequested;
            public bool Restoring;
            public bool PayloadRan;
            public bool LoaderBusy;
        }

        public enum Action
        {
            Ignore,
            PayloadFirst,
            Restore,
            Abort,
        }

        public struct Decision
        {
            public Action Action;
            public string Reason;
        }

        /// <summary>
        /// Donor scene on leg 1 runs the payload and heads home; home on leg 2 restores once;
        /// the donor scene on leg 2 never aborts; only a third scene with the loader idle aborts;
        /// everything else waits for the next event.
        /// </summary>
        public static Decision Decide(State s)
        {
            bool inDonor = Same(s.ActiveScene, s.DonorScene);
            bool atHome = Same(s.ActiveScene, s.HomeScene);

            if (s.Leg == 1 && inDonor)
                return Make(Action.PayloadFirst, "landed in the donor scene on the outbound leg");
            if (s.Leg == 2 && atHome)
                return s.Restoring
                    ? Make(Action.Ignore, "home again, restore already under way")
                    : Make(Action.Restore, "landed home on the return leg");
            // A resume in the donor scene on leg 2 is an echo of the outbound landing; the return
            // request is still pending, so it must not tear the trip down.
            if (inDonor)
                return Make(Action.Ignore, "still in the donor scene while the return leg is pending");
            if (atHome)
                return Make(Action.Ignore, "still home while the outbound leg is pending");
            if (s.LoaderBusy)
                return Make(Action.Ignore, $"in '{s.ActiveScene}' while the loader is still busy");
            return Make(Action.Abort,
                $"landed in '{s.ActiveScene}', neither home '{s.HomeScene}' nor donor '{s.DonorScene}'");
        }

        private static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static Decision Make(Action action, string reason)
        {
            return new Decision { Action = action, Reason = reason };
        }
    }
}
