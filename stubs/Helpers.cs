// Stand-in for the host's translation helpers (Ixritra.GX.Controls.Helpers): not the real ones.
// There are no translation tables here, so text comes back as it is.
using System;

namespace Ixritra.GX.Controls.Helpers
{
    public class TranslateClass
    {
        /// <summary>
        /// Text to translate.
        /// </summary>
        protected static string _(string text)
        {
            return text;
        }

        /// <summary>
        /// Text marked as not to translate.
        /// </summary>
        protected static string _n(string text)
        {
            return text;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TranslationAttribute : Attribute
    {
        public TranslationAttribute(string domain, string context) { }
    }
}
