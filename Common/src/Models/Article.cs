/*
 * A plain data holder of a numeric Id, an article number and a name.
 */
namespace Common.Models
{
    public class Article
    {
        public int Id { get; set; }
        public string ArticleNo { get; set; }
        public string Name { get; set; }
    }
}
