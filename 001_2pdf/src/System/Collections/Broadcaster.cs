/*
 * Mutable record holding a token string, an integer, an RC value and an observer string; its
 * static constructor runs ConfigWorkerPage.CalcAttr first.
 */
#nullable enable
using pdf.Pages;
using System.Runtime.CompilerServices;

namespace System.Collections
{
    public class Broadcaster
    {
        public string token;

        public int serializer;

        public Utils.RC m_Map;

        public string observer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Broadcaster()
        {
        }

        static Broadcaster()
        {
            ConfigWorkerPage.CalcAttr();
        }
    }
}
