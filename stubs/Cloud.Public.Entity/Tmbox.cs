// Stand-ins for small helpers of the outside framework (Cloud.Public.Entity) that the Tmbox
// handlers use: the system parameters (the "SystemParams" JSON object of the start's App.config)
// and a job that a handler hands work to after its transaction (here run at once, on the
// caller's thread, so that it uses the caller's open database).
using System;
using Cloud.Public;

namespace Cloud.Public.Entity
{

    public partial class BLThreadExecute
    {
        readonly string title;
        readonly Action work;

        public BLThreadExecute(string title, Action work)
        {
            this.title = title;
            this.work = work;
        }

        /// <summary>Runs the work.</summary>
        public void Start()
        {
            if (work != null) work();
        }
    }
}
