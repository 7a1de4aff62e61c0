using System;
using System.Windows.Controls;
using System.Windows.Input;
using App.Strings;

namespace AlraDex.TableImport.Views
{
    public partial class TargetPanel : System.Windows.Markup.IComponentConnector
    {
        internal Canvas SchemeCanvas;
        internal Border WidthHandle;
        private bool _contentLoaded;

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri(StringTable.LoadString33(), System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.SchemeCanvas = ((Canvas)(target));
                    return;
                case 2:
                    this.WidthHandle = ((Border)(target));
                    this.WidthHandle.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnHandleDown);
                    this.WidthHandle.MouseMove += new MouseEventHandler(this.OnHandleMove);
                    this.WidthHandle.MouseLeftButtonUp += new MouseButtonEventHandler(this.OnHandleUp);
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
