using System;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// An HTTP header: a name and its value.
    /// </summary>
    public interface IHttpHeader
    {
        string Name { get; }

        string Value { get; }
    }

    /// <summary>
    /// A plain HTTP header.
    /// </summary>
    [Serializable]
    public class HttpHeader : IHttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
