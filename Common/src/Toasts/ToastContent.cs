namespace Common.Toasts
{
    public class ToastContent
    {
        /// <param name="image">The image file, relative to the program's folder.</param>
        public ToastContent(string image, string title, string text)
        {
            Image = image;
            Title = title;
            Text = text;
        }

        public string Image { get; }
        public string Title { get; }
        public string Text { get; }
    }
}
