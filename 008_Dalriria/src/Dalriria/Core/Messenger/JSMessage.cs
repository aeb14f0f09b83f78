/*
 * Carries a named message between parts of the program: a name used for routing, an optional
 * payload object and a text message. All three values can be replaced after construction through
 * the properties.
 */
namespace Dalriria.Core.Messenger
{
    public class JSMessage
    {
        private string _name;

        private object _data;

        private string _message;


        /// <summary>
        /// Shallow copy: the new instance gets the same name, the same Data reference and the same
        /// message, so changes made inside the payload object are seen through both copies.
        /// </summary>
        public JSMessage Copy()
        {
            return new JSMessage(this._name, this._data, this._message);
        }


        /// <summary>
        /// Data defaults to null and Message to an empty string rather than null.
        /// </summary>
        public JSMessage(string name)
        {
            this._name = name;
            this._data = null;
            this._message = "";
        }


        public JSMessage(string name, object data)
        {
            this._name = name;
            this._data = data;
            this._message = "";
        }


        public JSMessage(string name, object data, string message)
        {
            this._name = name;
            this._data = data;
            this._message = message;
        }


        /// <summary>
        /// MessageManager looks up listeners by this value, and a null message or an empty Name is
        /// dropped there without any dispatch.
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }


        public object Data
        {
            get
            {
                return this._data;
            }
            set
            {
                this._data = value;
            }
        }


        public string Message
        {
            get
            {
                return this._message;
            }
            set
            {
                this._message = value;
            }
        }

    }
}
