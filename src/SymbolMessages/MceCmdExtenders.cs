/*
 * Command message carrying Cmd code 6, releasable by an explicit finalizer call.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace SymbolMessages
{
    public class MceCmdExtenders : MceCmd
    {
        public MceCmdExtenders()
            : base()
        {
            this.Cmd = 6;
        }

		public void ReleaseExtenders()
        {
            // Called before Invoke so the finalizer does not run a second time from the collector.
            System.GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }
}
