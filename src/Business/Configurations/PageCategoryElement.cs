/*
 * Plain settings element that carries a single string Code and no behavior.
 */
namespace Draridex.AlsaliaDownloader.Business.Configurations
{
    public class PageCategoryElement
    {
        public string Code { get; set; }
    }
}
