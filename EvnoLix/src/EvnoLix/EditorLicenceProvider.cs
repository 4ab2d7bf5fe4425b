using System;
using System.Reflection.Emit;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;

using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;


namespace EvnoLix
{
  /// <summary>
  /// Provides a basic licensing system for controls.
  /// </summary>
  public class EditorLicenceProvider : LicenseProvider
  {
    /// <summary>
    /// Returns a <see cref="License"/> to use for the specified type and instance.
    /// </summary>
    /// <param name="context">A <see cref="LicenseContext"/> that specifies where you can use the licensed object. </param>
    /// <param name="type">A Type that represents the component requesting the license. </param>
    /// <param name="instance">An object instance or <b>null</b>. If the instance parameter is null, the component is statically licensed.
    /// </param>
    /// <param name="allowExceptions">true if a <see cref="LicenseException"/> should be thrown when the component cannot be granted a license; otherwise, false.
    /// </param>
    /// <returns> A <see cref="License"/> that represents the <see cref="License"/> for the instance of the component, or <b>null</b> if the component cannot be granted a <see cref="License"/>.
    /// </returns>    
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
      // A new EvnoLixLicenseProvider is created on every call, so this class keeps no state
      // between requests. All four arguments pass through unchanged, so EvnoLixLicenseProvider
      // decides both the null instance case and what allowExceptions does. Whatever it returns,
      // including null, goes straight back to the caller.
      return new EvnoLixLicenseProvider().GetLicense(context, type, instance, allowExceptions);
    }
  }
}
