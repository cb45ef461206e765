/*
 * Fills in UrlForm as a user would and checks that EdUrl then reads the saved URL, resetting the
 * settings afterwards.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace velteren
{
    public class UrlFormTests
    {
        [Fact]
        public void OkSavesTheUrlThatTheNextLinkStartsWith()
        {
            try
            {
                using (var urlForm = new UrlForm())
                {
                    urlForm.Show();
                    // The first text box must belong to edrewe.
                    urlForm.Controls.OfType<TextBox>().First().Text = "http://localhost/saved/edrewe.jnlp";
                    ((Button)urlForm.AcceptButton).PerformClick();
                }
                // Reload rereads the saved file, so the assertion sees what Save wrote.
                Properties.Settings.Default.Reload();

                Assert.Equal("http://localhost/saved/edrewe.jnlp", new EdUrl("edrewe://open?berater=1").GetJnlpUrl("edrewe"));
            }
            finally
            {
                Properties.Settings.Default.Reset();
            }
        }
    }
}
