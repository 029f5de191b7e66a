/*
 * Validation that allows every title: IsAvailable and IsVisible return true for any file, and Use
 * does nothing.
 */
namespace TaldeFen
{
    public class DefaultValidation : Validation
    {
        private string uid = string.Empty;

        public DefaultValidation(string uid)
        {
            this.uid = uid;
        }

        public bool IsAvailable(NortaRixTitleFile file)
        {
            return true;
        }

        public bool IsVisible(NortaRixTitleFile file)
        {
            return true;
        }

        public void Use(NortaRixTitleFile file)
        {
        }
    }
}
