/*
 * Gives its child controls their own naming scope, so their IDs are made unique within it.
 */
using System.Web.UI ;

internal class NamingContainerControl : Control, INamingContainer
{
}
