/*
 * Command message carrying Cmd code 4, with the same immediate-finalization release method as its
 * sibling command classes.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;

namespace SymbolMessages
{
    public class MceCmdHTML : MceCmd
    {
        public MceCmdHTML()
            : base()
        {
            this.Cmd = 4;
        }

        public void ReleaseHtml()
        {
            System.GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }

    }
}
