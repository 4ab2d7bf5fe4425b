/*
 * Event arguments carrying one HTML string that handlers can read or replace.
 */
using System;
using System.Web;
using System.Drawing.Design;
using System.Resources;


namespace EvnoLix
{
    public class RTEFilterEventArgs : EventArgs
    {

        /// <summary>
        /// HtmlCode reads and writes this field unchanged, so either access path is equivalent.
        /// </summary>
        public string _htmlcode;
        public string HtmlCode
        {
            get { return _htmlcode; }
            set { _htmlcode = value; }
        }
    }

}
