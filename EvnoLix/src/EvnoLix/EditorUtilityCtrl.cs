/*
 * A user control that is also a naming container, so its child controls get IDs scoped within it.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace EvnoLix
{
	public class EditorUtilityCtrl : UserControl,INamingContainer
	{
		public EditorUtilityCtrl():base()
		{
		}
	}
}
