/*
 * Static helpers for checking a name and an e-mail address and for formatting a byte count with a
 * binary unit suffix.
 */
using System;

namespace Dalriria.UI.UIHelper
{
    public class SYVAVOUtility
    {
        public static bool IsValidName(string name)
        {
            // A name counts as valid when it has at least two space-separated words; repeated
            // spaces do not create empty words.
            if(name.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries).Length >= 2)
            {
                return true;
            }

            return false;
        }

        public static bool IsValidEmail(string emailaddress)
        {
            System.Text.RegularExpressions.Regex rEMail = new System.Text.RegularExpressions.Regex(@"^([\w\.\-\+]+)@([\w\-]+)((\.(\w){2,20})+)$");
            if (rEMail.Match(emailaddress.Trim()).Success)
                return true;
            else
                return false;
        }

        public static string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
            if (byteCount == 0)
                return "0" + suf[0];
            long bytes = Math.Abs(byteCount);
            // Place is the whole power of 1024: 1536 gives a log of about 1.06, so place is 1, and
            // 1.5 rounds to 2, giving "2 KB". From GB upward one decimal is kept.
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), (place > 2 ? 1 : 0));
            return (Math.Sign(byteCount) * num).ToString() + " " + suf[place];
        }
    }
}
