using System.Collections.Generic;

namespace Common.Models
{
    /// <summary>
    /// A user's one order: the articles in the cart.
    /// </summary>
    public class Order
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public List<Article> Articles { get; set; } = new List<Article>();
        public bool IsPayed { get; set; }
    }
}
