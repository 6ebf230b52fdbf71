/*
 * Holds nested helper types of the K_PrintInLine window: a mutable flag record for one warning
 * dialog, a small ID, name and index item, and the delegate signature for reporting a print-mode
 * start result with a log text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ReactiveUI;

namespace lable_redo_v4.Views
{
    public partial class K_PrintInLine : Window
    {
        /// <summary>
        /// 墨盒报警弹窗状态：打印弹窗被遮罩关闭时，用该状态延后操作完成时的结果框。
        /// </summary>
        private sealed class PrinterWarningDialogState
        {
            /// <summary>
            /// Nullable, so it can be empty while no dialog instance is held.
            /// </summary>
            public K_MessageBox? Dialog;
            public string Message;
            public bool IsOverlayShown;
            public bool IsCancelled;
            public bool IsProgrammaticClose;
        }

        /// <summary>
        /// A plain data item; because it is private, only code inside K_PrintInLine can create or
        /// read it.
        /// </summary>
        private class List_Copy
        {
            public long ID { get; set; }
            public string Name { get; set; }
            public int index { get; set; }
        }

        //设置一个委托，来返回当前打印模式是否启动的状态
        public delegate void PrintCodesQSEvent(bool isOk,string _Log);
    }
}
