/*
 * Holds a category's type name and its status text.
 */
namespace PatchScanner
{
    public class CategoryDetail
    {
        public string status { get; set; }
        public string CategoryType { get; set; }
    }
}
