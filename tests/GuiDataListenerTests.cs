/*
 * The DataReceived handler echoes its input. Two strings are posted one after the other, each from
 * a fresh client with the listener's SecurityKey and a 5000 timeout argument, and each must come
 * back unchanged, so the second request is answered as well as the first.
 */
using BelvoVik.Tac.ClientServices.Core.Gui;
using BelvoVik.Tac.ClientServices.Core.Utils;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Core.Tests
{
    public class GuiDataListenerTests
    {
        [Fact]
        public void EveryRequestIsAnswered()
        {
            using (var listener = new GuiDataListener())
            {
                listener.DataReceived += data => data;
                listener.Start();

                foreach (string text in new[] { "first", "second" })
                {
                    using (var client = new OwnWebClient(5000))
                    {
                        Assert.Equal(text, client.UploadString("http://127.0.0.1:" + listener.Port + "/?key=" + listener.SecurityKey, text));
                    }
                }
            }
        }
    }
}
