/*
 * Derives from SchemaConnectionStrategy with fixed base arguments (null, two zeros, two falses).
 * Its bool methods return true whatever they are passed, and its void methods do nothing. A static
 * constructor calls ConfigWorkerPage.CalcAttr once, before the type is first used.
 */
namespace System.Containers
{

    /// <summary>
    /// The primary constructor takes no parameters, so every instance passes the same values to the
    /// base.
    /// </summary>
    public class ListProxyContainer() : pdf.Strategies.SchemaConnectionStrategy(null, 0, 0, false, false)
    {

        /// <summary>
        /// NoInlining keeps each method a separate call that the JIT never folds into its callers.
        /// </summary>
        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CloneProxy(bool updateparam)
        {
            return true;
        }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FlushProxy(bool caninstance)
        {
        }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool CallProxy()
        {
            return true;
        }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DefineProxy()
        {
        }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SearchProxy(TableInterpolationValues info)
        {
        }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool PatchProxy()
        {
            return true;
        }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool WriteWorker(string setup)
        {
            return true;
        }

        [Runtime.CompilerServices.MethodImpl(Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LogoutProxy()
        {
        }

        /// <summary>
        /// Runs once, before the first instance is created or a static member is accessed.
        /// </summary>
        static ListProxyContainer()
        {
            pdf.Pages.ConfigWorkerPage.CalcAttr();
        }

    }

}
