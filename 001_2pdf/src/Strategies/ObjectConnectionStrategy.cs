using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using pdf.Pages;

namespace pdf.Strategies {
	public class ObjectConnectionStrategy : Window, IComponentConnector {
		private Utils.Controls.PropertyItemList m_RepositoryBroadcaster;

		private Utils.Controls.PropertyItemList m_ExceptionBroadcaster;

		private bool m_ExpressionBroadcaster;

		private bool pageBroadcaster;

		private string _DecoratorBroadcaster;

		internal Utils.Controls.BusyIndicator BusyIndicator_prg;

		internal Button ContactSupport_btn;

		internal Utils.Controls.PropertyGrid Pg_pg;

		internal TextBox Text_edt;

		internal Button Cancel_btn;

		internal Button Ok_btn;

		internal Button ResetToDefault_btn;

		private bool _PublisherBroadcaster;

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool RateProxy() {
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		private void ResolveProxy(bool isdef) {
		}

		public bool Failed {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				return true;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set {
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public string TestProxy() {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void CalcProxy(string last) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ObjectConnectionStrategy(Utils.Controls.PropertyItemList res, Utils.Controls.PropertyItemList ord) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Utils.IniFile SortProxy() {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void UpdateProxy(object value, RoutedEventArgs ivk) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CountProxy() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void InstantiateProxy(object sender, RoutedEventArgs cont) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void QueryProxy(object sender, RoutedEventArgs attr) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LoginProxy(object spec, RoutedEventArgs caller) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OrderProxy(object key, RoutedEventArgs cont) {
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void InitializeComponent() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DebuggerNonUserCode]
		void IComponentConnector.Connect(int offsetident, object ivk) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void EnableProxy() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DisableProxy() {
		}

		static ObjectConnectionStrategy() {
			ConfigWorkerPage.CalcAttr();
		}
	}
}
