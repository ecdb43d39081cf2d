/*
 * Command message carrying Cmd code 3, with a release method that finalizes the object
 * immediately.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace SymbolMessages
{
    public class MceCmdAlert : MceCmd
    {
        public MceCmdAlert()
            : base()
        {
            this.Cmd = 3;
        }
        
        public void ReleaseAlert()
        {
            System.GC.SuppressFinalize(this);
            // Finalize is protected, so it is reached through reflection.
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
        
    }
}
