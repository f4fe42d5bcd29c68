// Stand-in for Aramid.Html (not served here): HTML nodes that render themselves as escaped HTML
// text, with the table elements that EasyTable builds.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Aramid.Html
{
    public interface IHtmlNode
    {
        string ToHtml();
    }

    /// <summary>
    /// A node that builds its content from other nodes.
    /// </summary>
    public abstract class HtmlComponent : IHtmlNode
    {
        public abstract IHtmlNode Render();

        public string ToHtml()
        {
            return Render().ToHtml();
        }
    }

    public class HtmlText : IHtmlNode
    {
        private readonly string _Text;

        public HtmlText(string text)
        {
            _Text = text;
        }

        public string ToHtml()
        {
            return WebUtility.HtmlEncode(_Text ?? string.Empty);
        }
    }

    public class HtmlElement : IHtmlNode
    {
        private readonly string _Tag;
        private readonly object _Attributes;
        private readonly List<IHtmlNode> _Children = new List<IHtmlNode>();

        /// <param name="tag">The element name.</param>
        /// <param name="attributes">An object whose properties are written as the attributes.</param>
        public HtmlElement(string tag, object attributes = null)
        {
            _Tag = tag;
            _Attributes = attributes;
        }

        public void Add(string text)
        {
            _Children.Add(new HtmlText(text));
        }

        public void Add(IHtmlNode node)
        {
            _Children.Add(node);
        }

        public void Add(IEnumerable<IHtmlNode> nodes)
        {
            _Children.AddRange(nodes);
        }

        public string ToHtml()
        {
            var html = new StringBuilder("<").Append(_Tag);
            foreach (var property in _Attributes?.GetType().GetProperties() ?? Enumerable.Empty<System.Reflection.PropertyInfo>())
            {
                html.Append(' ').Append(property.Name).Append("=\"")
                    .Append(WebUtility.HtmlEncode(property.GetValue(_Attributes)?.ToString())).Append('"');
            }
            html.Append('>');
            foreach (var child in _Children)
            {
                html.Append(child.ToHtml());
            }
            return html.Append("</").Append(_Tag).Append('>').ToString();
        }
    }

    public class Table : HtmlElement
    {
        public Table(object attributes = null) : base("table", attributes) { }
    }

    public class Thead : HtmlElement
    {
        public Thead() : base("thead") { }
    }

    public class Tbody : HtmlElement
    {
        public Tbody() : base("tbody") { }
    }

    public class Tr : HtmlElement
    {
        public Tr() : base("tr") { }
    }

    public class Th : HtmlElement
    {
        public Th() : base("th") { }
    }

    public class Td : HtmlElement
    {
        public Td() : base("td") { }
    }
}
