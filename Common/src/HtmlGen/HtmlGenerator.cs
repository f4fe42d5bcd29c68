using System.Collections.Generic;

namespace Common.HtmlGen
{
    public static class HtmlGenerator
    {
        /// <summary>
        /// A whole HTML page with a table of the items: a header per property, a row per item.
        /// </summary>
        public static string Generate<T>(IEnumerable<T> items)
        {
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"></head><body>" +
                   new EasyTable<T>(items).ToHtml() + "</body></html>\n";
        }
    }
}
