/*
 * Web Forms code-behind page: clicking Button1 posts back, and its handler copies the Editor's
 * current text into Label1; loading the page does nothing else.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using EvnoLix;

namespace EvnoLixDemo
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// The page framework fills these fields from the markup controls with matching IDs.
        /// </summary>
        protected HtmlForm form1;
        protected Button Button1;
        protected Label Label1;
        protected Editor Editor1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            Label1.Text = Editor1.Text;
        }
    }
}
