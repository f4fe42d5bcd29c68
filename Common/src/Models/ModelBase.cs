namespace Common.Models
{
    /// <summary>
    /// Base of the models that notify the views of their changes.
    /// </summary>
    public class ModelBase : ViewModelBase
    {
    }
}
