/*
 * Holds an item name and a parent id as two settable strings.
 */
namespace Dalriria.Core.Lib
{
    public class JSUploadFile
    {
        public string ItemName { get; set; }
        public string ParentId { get; set; }
    }
}
