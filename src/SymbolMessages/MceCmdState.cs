/*
 * Command message carrying Cmd code 1; after ReleaseState runs the finalizer, the GC will not
 * finalize it again.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace SymbolMessages
{
    public class MceCmdState : MceCmd
    {
        public MceCmdState()
            : base()
        {
            this.Cmd = 1;
        }

        public void ReleaseState()
        {
            System.GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }
}
