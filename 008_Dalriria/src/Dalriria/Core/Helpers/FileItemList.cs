using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dalriria.Core.Helpers
{
    [Serializable()]
    public class FileItemList : ObservableCollection<JSItem>
    {
        public FileItemList() : base()
        {
        }

        public FileItemList(FileItemList fileList)
        {
            // Items whose Code is "processing" or "queued" are never copied, and each kept item is
            // added as a copy.
            CopyItems(fileList);
        }

        public void CopyItems(FileItemList fileList)
        {
            foreach (JSItem item in fileList)
            {
                if (item.Code != "processing" && item.Code != "queued")
                {
                    Add(item.Copy());
                }
            }
        }

        public JSItem GetItem(string code)
        {
            JSItem result = null;
            try
            {
                result = this.FirstOrDefault(i => i.Code == code);
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }

        public JSItem[] GetItems(string code)
        {
            JSItem[] result = null;
            try
            {
                result = this.Where(i => i.Code == code).ToArray();
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }

        public JSItem[] GetAllItems()
        {
            JSItem[] result = null;
            try
            {
                result = this.Select(i => i).ToArray();
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }

        public JSItem GetItem(string code, JSListItemType type)
        {
            JSItem result = null;
            try
            {
                // An item is found by Code and Type together; the same code with another type
                // counts as a different item.
                result = (this.Where(i => i.Code == code && i.Type == type)).FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }

        public void AddMore(FileItemList data)
        {
            foreach (JSItem item in data.GetAllItems())
            {
                // Items already present by code and type are skipped, so merging the same list
                // twice adds nothing new.
                if (!HasItem(item.Code, item.Type))
                {
                    Add(item.Copy());
                }
            }
        }

        bool HasItem(string code, JSListItemType type)
        {
            return (GetItem(code, type) != null);
        }
    }
}
