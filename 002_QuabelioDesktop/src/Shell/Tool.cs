/*
 * Gives each shell screen one enum name: Home first, Settings last, the tools between.
 */
namespace Quabelio.Desktop.Shell
{
    /// <summary>The screens the shell can show.</summary>
    public enum Tool
    {
        /// <summary>
        /// Home, listed first, is 0, so a default Tool is Home.
        /// </summary>
        Home,
        Jobs,
        ExcelToPdf,
        EmailToPdf,
        BuildBundle,
        Bates,
        Link,
        Pages,
        Check,
        Placeholders,
        Bookmarks,
        Searchable,
        Shrink,
        CrossRefs,
        Compare,
        Redact,
        Settings,
    }
}
