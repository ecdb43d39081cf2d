/*
 * Command message carrying Cmd code 5, with a release method that runs finalization at once.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace SymbolMessages
{
    public class MceCmdAlertExtenders : MceCmd
    {
        public MceCmdAlertExtenders()
            : base()
        {
            // Set after base() so it overrides any code the base constructor assigns.
            this.Cmd = 5;
        }
        
        public void ReleaseAlertExtenders()
        {
            System.GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
        
    }
}
