/*
 * Static class whose only member is a static constructor that runs ConfigWorkerPage.CalcAttr.
 */
#nullable enable
using pdf.Pages;

namespace System.Roles
{
    internal static class Tokenizer
    {
        static Tokenizer()
        {
            ConfigWorkerPage.CalcAttr();
        }
    }
}
