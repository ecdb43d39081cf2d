/*
 * Command message carrying Cmd code 7; releasing it runs the finalizer now and keeps the collector
 * from running it later.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace SymbolMessages
{
    public class MceCmdAlertToDesktop : MceCmd
    {
        public MceCmdAlertToDesktop()
            : base()
        {
            this.Cmd = 7;
        }
        
        public void ReleaseAlertToDesktop()
        {
            System.GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
        
    }
}
