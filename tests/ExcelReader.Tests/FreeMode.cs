using System.Runtime.CompilerServices;
using GemBox.Spreadsheet;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

/// <summary>
/// The tests run behind the licence check, in the stand-in's free mode, which the test assembly
/// sets once, before any test reaches the module's Init and its own key.
/// </summary>
internal static class FreeMode
{
    [ModuleInitializer]
    internal static void SetKey()
    {
        SpreadsheetInfo.SetLicense("FREE-LIMITED-KEY");
    }
}
