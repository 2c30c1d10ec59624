/*
 * Abstract base for a resolver that subclasses complete by supplying five abstract string and int
 * members, and optionally overriding CalculateMock, ReadMock and VerifyMock. Each instance keeps a
 * file type, a worker page, a console writer, rule strings and several lists of Broadcaster
 * records, and the static _Database field holds one shared instance. Many internal operations
 * report an RC status code, and two of them pass a ReponseValueStructBuilder by ref so the caller
 * sees what they write into it. Nested helper classes either hold a back-reference to the resolver
 * or one setting, or expose small predicates over CmdLineItem, UtilsValueObject, FactoryMapFilter
 * and Wrapper values. The outer class and every nested class call ConfigWorkerPage.CalcAttr from
 * their static constructors, so that call runs before each type is first used.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Containers;
using System.Filter;
using System.Objects;
using System.Roles;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using TaskProcessor.Communicator;
using Utils;
using pdf.Authentication;
using pdf.Pages;
using pdf.Structs;

namespace pdf.Resolver
{
    public abstract class PolicyWriterResolver
    {
        /// <summary>
        /// One resolver shared by the whole process; because the class is abstract, whatever is
        /// stored here must be an instance of a concrete subclass.
        /// </summary>
        internal static PolicyWriterResolver _Database;

        /// <summary>
        /// Comparer that reports every pair of strings as equal, so a sort using it has nothing to
        /// order by, and a sorted keyed collection using it would treat every key as the same key.
        /// </summary>
        private class ThreadBroadcaster : IComparer<string>
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public int Compare(string instance, string vis)
            {
                return 0;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ThreadBroadcaster()
            {
            }

            static ThreadBroadcaster()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        internal FileType _Proxy;

        internal StructWorkerPage _Value;

        internal WPFConsole writer;

        internal readonly IssuerUtilsAuth _Worker;

        /// <summary>
        /// Marked volatile, so reads and writes of this flag are not cached or reordered by the
        /// compiler or CPU, and a change made on one thread is seen by reads on others.
        /// </summary>
        private volatile bool dic;

        private string service;

        private string _Code;

        /// <summary>
        /// Rule strings kept per instance and visible to other types in the same assembly.
        /// </summary>
        internal List<string> _Rules;

        /// <summary>
        /// Broadcaster records reachable from the rest of the assembly, unlike the private lists
        /// that follow.
        /// </summary>
        internal List<Broadcaster> m_Invocation;

        /// <summary>
        /// Readonly only fixes which list object the field refers to after construction; items can
        /// still be added to or removed from that list.
        /// </summary>
        private readonly List<Broadcaster> m_Server;

        private List<Broadcaster> m_Schema;

        private List<Broadcaster> _Product;

        /// <summary>
        /// These five members have no body here, so every concrete subclass must provide PatchMock,
        /// LogoutMock, PushMock, ExcludeMock and IncludeMock before it can be instantiated.
        /// </summary>
        [SpecialName]
        public abstract string PatchMock();

        [SpecialName]
        public abstract string LogoutMock();

        [SpecialName]
        public abstract int PushMock();

        [SpecialName]
        public abstract int ExcludeMock();

        [SpecialName]
        public abstract string IncludeMock();

        /// <summary>
        /// Subclasses may override this; without an override it yields null, so callers that use
        /// the base behaviour must be ready for a null string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public virtual string CalculateMock()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        internal bool CallTokenizer()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        internal bool SearchTokenizer()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        internal bool LogoutTokenizer()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        private void PushTokenizer(bool isspec)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        internal InstanceValueStructBuilder IncludeTokenizer()
        {
            return null;
        }

        /// <summary>
        /// The class is abstract, so this public constructor can only run as the base step of a
        /// subclass constructor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PolicyWriterResolver()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private FactoryMapFilter PublishTokenizer(FactoryMapFilter.Type spec)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void CompareTokenizer(FactoryMapFilter.Type task)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void CustomizeTokenizer()
        {
        }

        /// <summary>
        /// Follows the Try pattern: C# requires the out value to be assigned on every path, which
        /// is why token is set to the enum's default before the result is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ComputeTokenizer(string i, out FactoryMapFilter.Type token)
        {
            token = default(FactoryMapFilter.Type);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC PopTokenizer(string res, ScriptItem pred, StringBuilder role)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC PrintTokenizer(string item, ScriptItem reg, StringBuilder res)
        {
            return 0;
        }

        /// <summary>
        /// Protected hook for subclasses; the base version returns null, so an override is needed
        /// to get a builder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual InstanceValueStructBuilder ReadMock()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RC FindTokenizer(string[] info)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC ManageTokenizer(string[] value)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC RunTokenizer(string[] reference)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC StartTokenizer(string[] instance, int column_second, int c)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC ConcatTokenizer(string reference, string archive, int state, int counter2max, int col3start)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetTokenizer()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RemoveTokenizer()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string CollectTokenizer(string[] instance, int indexOf_pol)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC InvokeTokenizer(string asset)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ForgotTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void PostTokenizer(string spec)
        {
        }

        /// <summary>
        /// The parameter list matches the AppDomain.UnhandledException handler signature. On the
        /// .NET Framework, HandleProcessCorruptedStateExceptions together with SecurityCritical
        /// lets such a handler see corrupted-state exceptions like access violations; .NET Core
        /// ignores the attribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void ResetTokenizer(object first, UnhandledExceptionEventArgs vis)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FillTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RestartTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC DestroyTokenizer()
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DeleteTokenizer()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal ListProxyContainer InitTokenizer()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void MapTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InterruptTokenizer()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MoveTokenizer(CmdLineWrapper task)
        {
        }

        /// <summary>
        /// contextData is optional and defaults to null; the returned struct is the default value,
        /// so its flag is false and its RC is the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IdentifierMapFilter ViewTokenizer(string item, object contextData = null)
        {
            return default(IdentifierMapFilter);
        }

        /// <summary>
        /// The out list is set to null before returning, so a caller must not assume it receives a
        /// list object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private RC WriteTokenizer(string def, out List<Broadcaster> ivk)
        {
            ivk = null;
            return 0;
        }

        /// <summary>
        /// Visible to subclasses and to the rest of the assembly. The base version sets map2 to
        /// null and returns an RC of 0, and info3 may be omitted, in which case it is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal virtual RC VerifyMock(FileSource spec, string token, FileType helper, out IniFile map2, IniFile info3 = null)
        {
            map2 = null;
            return 0;
        }

        /// <summary>
        /// usetask is optional and is true when the caller leaves it out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string SelectTokenizer(bool usetask = true)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ValidateTokenizer(string first)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string AwakeTokenizer(string key, string map)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string AddTokenizer()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReflectTokenizer(string instance, string pred)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string AssetTokenizer(string def)
        {
            return null;
        }

        /// <summary>
        /// Takes the struct by ref, so any write to m_DescriptorBroadcaster would land in the
        /// caller's variable rather than in a copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool PrepareTokenizer(ref SingletonDicDispatcher res)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CancelTokenizer()
        {
        }

        /// <summary>
        /// The ReponseValueStructBuilder is passed by ref, so changes to its string or resolver
        /// reference are visible to the caller after the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool StopTokenizer(string reference, List<Broadcaster> cfg, HashSet<string> control, ref ReponseValueStructBuilder vis2)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RC CloneTokenizer(string item)
        {
            return 0;
        }

        /// <summary>
        /// Like WriteTokenizer, this sets the out list to null before returning; the struct is
        /// passed by ref, so the caller shares it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int FlushTokenizer(string last, out List<Broadcaster> second, ref ReponseValueStructBuilder comp)
        {
            second = null;
            return 0;
        }

        /// <summary>
        /// Because the class declares a static constructor, the runtime runs it once, just before
        /// the first instance is created or a static member such as _Database is touched.
        /// </summary>
        static PolicyWriterResolver()
        {
            ConfigWorkerPage.CalcAttr();
        }

        /// <summary>
        /// Serializable holder with one shared instance, plus static delegate slots whose shapes
        /// match its instance methods.
        /// </summary>
        [Serializable]
        private sealed class ProductConnectionStrategy
        {
            /// <summary>
            /// The shared instance is built at the end of the static constructor, after the three
            /// setup calls have completed.
            /// </summary>
            public static readonly ProductConnectionStrategy errorBroadcaster;

            /// <summary>
            /// The delegate fields mirror the method shapes below: eight Broadcaster-to-string, two
            /// Broadcaster-to-DateTime, two Broadcaster-to-long, one Action of string and one
            /// string-to-bool.
            /// </summary>
            public static Func<Broadcaster, string> testsBroadcaster;

            public static Func<Broadcaster, string> _CollectionBroadcaster;

            public static Func<Broadcaster, string> _MethodBroadcaster;

            public static Func<Broadcaster, string> refBroadcaster;

            public static Func<Broadcaster, DateTime> _RegBroadcaster;

            public static Func<Broadcaster, DateTime> definitionBroadcaster;

            public static Func<Broadcaster, string> _RecordBroadcaster;

            public static Func<Broadcaster, string> _AccountBroadcaster;

            public static Func<Broadcaster, long> m_PrinterBroadcaster;

            public static Func<Broadcaster, long> m_StubBroadcaster;

            public static Func<Broadcaster, string> m_SystemBroadcaster;

            public static Func<Broadcaster, string> m_ParserBroadcaster;

            public static Action<string> _ReaderBroadcaster;

            public static Func<string, bool> specificationBroadcaster;

            [MethodImpl(MethodImplOptions.NoInlining)]
            static ProductConnectionStrategy()
            {
                ConfigWorkerPage.CalcAttr();
                ConfigWorkerPage.DisableAttr();
                SpecificationToken.VerifyManager();
                errorBroadcaster = new ProductConnectionStrategy();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ProductConnectionStrategy()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string PublishAttr(Broadcaster x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string CompareAttr(Broadcaster x) { return null; }

            /// <summary>
            /// CustomizeAttr calls the AllowStreaming method, while PopAttr reads the separate
            /// AllowStream property, and ComputeAttr reads Accept; these are three different
            /// members of CmdLineItem.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool CustomizeAttr(CmdLineItem x) { return x.AllowStreaming(); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool ComputeAttr(CmdLineItem x) { return x.Accept; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool PopAttr(CmdLineItem x) { return x.AllowStream; }

            /// <summary>
            /// PrintAttr calls the RequiresResult method, while FindAttr reads the RequiresResponse
            /// property; these are two different members of UtilsValueObject.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool PrintAttr(UtilsValueObject x) { return x.RequiresResult(); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool FindAttr(UtilsValueObject x) { return x.RequiresResponse; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string ManageAttr(Broadcaster x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string RunAttr(Broadcaster x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal DateTime StartAttr(Broadcaster x) { return default(DateTime); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal DateTime ConcatAttr(Broadcaster x) { return default(DateTime); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string GetAttr(Broadcaster x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string RemoveAttr(Broadcaster x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal long CollectAttr(Broadcaster x) { return 0L; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal long InvokeAttr(Broadcaster x) { return 0L; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string ChangeAttr(Broadcaster x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal string ForgotAttr(Broadcaster x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void PostAttr(string x) { }

            /// <summary>
            /// Returns the inverse of Accepted(), so it is true exactly for filters that were not
            /// accepted.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool ResetAttr(FactoryMapFilter x) { return !x.Accepted(); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool CreateAttr(string line) { return true; }
        }

        /// <summary>
        /// Pairs a state flag with an RC result; a default instance has the flag false and the RC
        /// at its default.
        /// </summary>
        internal struct IdentifierMapFilter
        {
            internal bool m_StateBroadcaster;

            internal RC _InterceptorBroadcaster;
        }

        private sealed class PredicateBroadcaster
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public PredicateBroadcaster()
            {
            }

            /// <summary>
            /// True for every action except Reponse; for example, a filter whose Action is Reponse
            /// yields false and any other action yields true.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool SetAttr(FactoryMapFilter x) { return x.Action != FactoryMapFilter.Type.Reponse; }

            static PredicateBroadcaster()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        private sealed class GlobalDicDispatcher
        {
            public string _ExporterBroadcaster;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public GlobalDicDispatcher()
            {
            }

            /// <summary>
            /// Ignores its argument and checks only the stored string. "cancel", "Cancel" and
            /// "CANCEL" all match, while null, or text with extra spaces such as " cancel", gives
            /// false because nothing is trimmed.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool FillAttr(FactoryMapFilter x) { return string.Equals("cancel", _ExporterBroadcaster, StringComparison.OrdinalIgnoreCase); }

            static GlobalDicDispatcher()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        /// <summary>
        /// Holds a back-reference to the owning resolver plus two integer values, so its methods
        /// can act on that resolver's state.
        /// </summary>
        private sealed class InterpreterWriterResolver
        {
            public PolicyWriterResolver m_FacadeBroadcaster;

            public int _FilterBroadcaster;

            public int _MappingBroadcaster;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public InterpreterWriterResolver()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool RestartAttr(Wrapper x) { return true; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool DestroyAttr(ProcId procId, string sect, int idx, Tp_Base tpObj) { return true; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool DeleteAttr(ref TagBroadcaster a) { return true; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void InitAttr()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal RC SetupAttr(bool succeed, IEnumerable<Broadcaster> flist, Tp_PostProcessFilesAction ppfa) { return 0; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void MapAttr(string logFilepath, List<Broadcaster> filesList_InMemory)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void InterruptAttr()
            {
            }

            static InterpreterWriterResolver()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        private sealed class FieldWorkerPage
        {
            public FileType _PropertyBroadcaster;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public FieldWorkerPage()
            {
            }

            /// <summary>
            /// The answer comes entirely from the FileType stored in _PropertyBroadcaster, which is
            /// read on each call, so changing that field changes later results.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MoveAttr(Wrapper x) { return _PropertyBroadcaster.Is(x); }

            static FieldWorkerPage()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        /// <summary>
        /// Through listenerBroadcaster and then its m_FacadeBroadcaster, an instance can reach the
        /// owning resolver; it also carries two integers and a rule string.
        /// </summary>
        private sealed class PolicyBroadcaster
        {
            public int algoBroadcaster;

            public int m_InterpreterBroadcaster;

            public string _RuleBroadcaster;

            public InterpreterWriterResolver listenerBroadcaster;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public PolicyBroadcaster()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal Broadcaster ViewAttr(string x) { return null; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool WriteAttr(string subfolder)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool SelectAttr(string file) { return true; }

            static PolicyBroadcaster()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        /// <summary>
        /// Pairs a back-reference to the resolver with one string value.
        /// </summary>
        private sealed class RegistryWorkerWorker
        {
            public PolicyWriterResolver m_ParamBroadcaster;

            public string comparatorBroadcaster;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public RegistryWorkerWorker()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void ValidateAttr() { }

            static RegistryWorkerWorker()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        /// <summary>
        /// Pairs a back-reference to the resolver with one boolean flag.
        /// </summary>
        private sealed class CustomerBroadcaster
        {
            public PolicyWriterResolver _ParamsBroadcaster;

            public bool _IteratorBroadcaster;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public CustomerBroadcaster()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void AwakeAttr() { }

            static CustomerBroadcaster()
            {
                ConfigWorkerPage.CalcAttr();
            }
        }

        /// <summary>
        /// LayoutKind.Auto lets the runtime choose the field order, so this struct cannot be
        /// marshaled to native code.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SingletonDicDispatcher
        {
            public string m_DescriptorBroadcaster;
        }

        /// <summary>
        /// Passed by ref into StopTokenizer and FlushTokenizer, so both methods share one copy with
        /// their caller; it holds a string and a resolver reference.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ReponseValueStructBuilder
        {
            public string _GlobalBroadcaster;

            public PolicyWriterResolver singletonBroadcaster;
        }

        /// <summary>
        /// Passed by ref to InterpreterWriterResolver.DeleteAttr, so that method works on the
        /// caller's own copy.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct TagBroadcaster
        {
            public string _ClientBroadcaster;
        }
    }
}
