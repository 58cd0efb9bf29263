// Stand-in for the table that hides the library's own strings: they are not decoded here, so a message is only its id.
namespace InstUniPacker
{
    using System.Globalization;

    /// <summary>
    ///     Заглушка скрытых строк: отдает номер строки как текст
    /// </summary>
    internal static class ResourceStrings
    {
        public static string GetString(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
