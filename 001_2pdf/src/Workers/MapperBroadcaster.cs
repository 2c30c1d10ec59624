using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using pdf.Pages;

namespace pdf.Workers {
	public class MapperBroadcaster : Window, IComponentConnector {
		private string taskBroadcaster;

		public System.Filter.Reponse _HelperBroadcaster;

		private bool m_ImporterBroadcaster;

		internal RichTextBox Text_edt;

		internal Button Cancel_btn;

		internal Button Ok_btn;

		private bool _ResolverBroadcaster;

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public bool InsertProxy() {
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void RegisterProxy(bool applyres) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MapperBroadcaster(string text) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PushProxy(object task, RoutedEventArgs pol) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ExcludeProxy(object init, SizeChangedEventArgs result) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void IncludeProxy(object info, EventArgs reg) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CalculateProxy() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ReadProxy(object asset, RoutedEventArgs token) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void VerifyProxy(object setup, RoutedEventArgs ord) {
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void InitializeComponent() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int init_amount, object map) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ConnectProxy(object init, ExecutedRoutedEventArgs map) {
		}

		static MapperBroadcaster() {
			ConfigWorkerPage.CalcAttr();
		}
	}
}
