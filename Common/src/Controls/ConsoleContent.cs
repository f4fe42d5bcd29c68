using System.Collections.ObjectModel;

namespace Common.Controls
{
    /// <summary>
    /// The lines that the server console has written.
    /// </summary>
    public class ConsoleContent
    {
        public ObservableCollection<string> ConsoleOutput { get; } = new ObservableCollection<string>();
    }
}
