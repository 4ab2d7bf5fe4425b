/*
 * Offers a designer drop-down of control IDs for a string property. GetStandardValues asks the
 * design context's container for its components and keeps the Controls whose ID is set, sorted.
 * The list only suggests values, so any typed string is still accepted.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;

internal class ControlIdConverter : System.ComponentModel.StringConverter{
    private object[] GetControlIds(IContainer container) {
        ComponentCollection components = container.Components;
        ArrayList ids = new ArrayList();
        IEnumerator enumerator = components.GetEnumerator();
        while (enumerator.MoveNext())
        {
            object component = enumerator.Current;
            Control control = component as Control;
            if (control != null && !UploadHelpers.IsNullOrEmpty(control.ID))
            {
                ids.Add(string.Copy(control.ID));
            }
        }
        // Comparer.Default compares the IDs as strings in the current culture.
        ids.Sort(Comparer.Default);
        return ids.ToArray();
    }
    public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) {
        if (context != null && context.Container != null)
        {
            object[] values = GetControlIds(context.Container);
            if (values != null)
            {
                return new TypeConverter.StandardValuesCollection(values);
            }
        }
        // Without a context or container there is no list of standard values.
        return null;
    }
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) {
        return false;
    }
    public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
        return true;
    }
}
