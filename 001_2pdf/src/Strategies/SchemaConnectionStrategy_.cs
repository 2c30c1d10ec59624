/*
 * Adds nested value and helper types to SchemaConnectionStrategy, plus two top-level classes whose
 * static constructors only call ConfigWorkerPage.CalcAttr. SetterWorkerWorker overlays four bytes
 * on one uint, while the Pack = 1 structs lay out uint fields with no padding. The methods here
 * return true or a default value and read none of the fields.
 */
using pdf.Strategies;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace pdf.Strategies {
	public partial class SchemaConnectionStrategy {
		/// <summary>
		/// The four byte fields at offsets 0 to 3 share storage with _ConsumerToken at offset 0, so
		/// writing either view changes the other. On a little-endian machine, _ConsumerToken =
		/// 0x01020304 gives dicToken 0x04 and m_InfoToken 0x01.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct SetterWorkerWorker {
			[FieldOffset(0)]
			internal byte dicToken;

			[FieldOffset(1)]
			internal byte _UtilsToken;

			[FieldOffset(2)]
			internal byte connectionToken;

			[FieldOffset(3)]
			internal byte m_InfoToken;

			[FieldOffset(0)]
			public uint _ConsumerToken;

			/// <summary>
			/// Returns true without reading any overlaid field.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool DefineAttr() {
				return true;
			}

			[SpecialName]
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool SearchAttr() {
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			[SpecialName]
			public Utils.UserResourceShareMode LogoutAttr() {
				return default(Utils.UserResourceShareMode);
			}

			/// <summary>
			/// The getter returns default(Utils.UserResourceShareMode), the same value LogoutAttr
			/// gives.
			/// </summary>
			public Utils.UserResourceShareMode Settings {
				[MethodImpl(MethodImplOptions.NoInlining)]
				get {
					return default(Utils.UserResourceShareMode);
				}
			}

			static SetterWorkerWorker() {
				pdf.Pages.ConfigWorkerPage.CalcAttr();
			}
		}

		private sealed class RuleWriterResolver
		{
			public string _ValToken;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public RuleWriterResolver() {
			}

			/// <summary>
			/// Returns true for any text and leaves _ValToken untouched.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal bool IncludeAttr(string text) {
				return true;
			}

			static RuleWriterResolver() {
				pdf.Pages.ConfigWorkerPage.CalcAttr();
			}
		}

		/// <summary>
		/// Sequential with Pack = 1, so the five uints sit back to back in declared order, 20 bytes
		/// in all; reordering the fields changes the layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct ContainerConnectionStrategy {
			internal uint _TokenToken;

			internal uint serializerToken;

			internal uint m_ObserverToken;

			internal uint _DatabaseToken;

			internal uint proxyToken;
		}

		/// <summary>
		/// Auto layout lets the runtime order these fields, and the struct holds a class reference;
		/// RevertDatabase receives it by ref.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct ContextValueStructBuilder {
			public string _RequestToken;

			public SchemaConnectionStrategy initializerToken;

			public uint m_AdapterToken;
		}

		/// <summary>
		/// Three packed uints, 12 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct ErrorMockTask {
			public uint m_FieldBroadcaster;

			public uint _ProccesorBroadcaster;

			public uint configBroadcaster;
		}

		/// <summary>
		/// Six packed uints, 24 bytes, in declared order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct HelperDatabaseCollection {
			internal uint m_AttrToken;

			internal uint _WatcherToken;

			internal uint m_ValueToken;

			internal uint m_WriterToken;

			internal uint m_MockToken;

			internal uint workerToken;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct ProducerBroadcaster {
			internal uint m_ProcBroadcaster;

			internal uint tokenizerToken;

			internal uint _BroadcasterToken;
		}
	}
}
/// <summary>
/// Declared outside any namespace; the only behavior is the static constructor's CalcAttr call.
/// </summary>
internal sealed class StartupInitializer {
	static StartupInitializer()
	{
		pdf.Pages.ConfigWorkerPage.CalcAttr();
	}
}

internal class LateStartupInitializer
{
	static LateStartupInitializer()
	{
		pdf.Pages.ConfigWorkerPage.CalcAttr();
	}
}
