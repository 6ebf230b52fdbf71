/*
 * Builds the start screen's recent-project list and passes each button press on to the owning
 * MainWindow, which does the creating, connecting or opening. The list is built once, in the
 * constructor, from mParent.mParam.ListOpenedFiles, so it shows the settings as they were when the
 * control was made.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace lable_redo_v4.Views
{
    public partial class F_StartWindow : UserControl
    {
        private MainWindow mParent;

        public F_StartWindow(MainWindow _parent)
        {
            mParent = _parent;
            InitializeComponent();

            // Fill_RecentList uses recent_list and recent_empty, which exist only after
            // InitializeComponent has run.
            Fill_RecentList();
        }

        /// <summary>
        /// Список последних проектов из cfg.xml (не более 5, первым - открытый последним)
        /// </summary>
        void Fill_RecentList()
        {
            recent_list.Children.Clear();

            // With no settings or no list, no buttons are added and the empty-state text is shown
            // instead.
            if (mParent.mParam?.ListOpenedFiles != null)
            {
                foreach (string file in mParent.mParam.ListOpenedFiles.Take(5))
                {
                    var text = new StackPanel();
                    text.Children.Add(new TextBlock { Text = Path.GetFileName(file), FontWeight = FontWeight.SemiBold });
                    // The title shows only the file name and this line shows the full path, e.g.
                    // "C:\data\box.prj" gives the title "box.prj" above "C:\data\box.prj".
                    var path = new TextBlock { Text = file, TextWrapping = TextWrapping.Wrap };
                    path.Classes.Add("small-light-text");
                    path.Classes.Add("fontsize_12");
                    text.Children.Add(path);

                    // Tag keeps the full path, and RecentProject_Clicked reads it back to open
                    // that file.
                    var button = new Button
                    {
                        Content = text,
                        Tag = file,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left
                    };
                    button.Classes.Add("b-1");
                    button.Click += RecentProject_Clicked;
                    recent_list.Children.Add(button);
                }
            }

            recent_empty.IsVisible = recent_list.Children.Count == 0;
        }

        private void CreateProject_Clicked(object? sender, RoutedEventArgs args)
        {
            mParent.CreateProject();
        }

        private void ConnectToDB_Clicked(object? sender, RoutedEventArgs args)
        {
            mParent.ConnectToDB();
        }

        private void OpenProject_Clicked(object? sender, RoutedEventArgs args)
        {
            mParent.OpenProject();
        }

        private void RecentProject_Clicked(object? sender, RoutedEventArgs args)
        {
            // Acts only on buttons whose Tag is a string, which are the buttons Fill_RecentList
            // builds.
            if (sender is Button button && button.Tag is string file)
            {
                mParent.OpenProjectFile(file);
            }
        }
    }
}
