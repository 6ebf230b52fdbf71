using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using static Common.ConsoleOut;

// ReSharper disable once CheckNamespace
namespace lable_redo_v4.Views
{
    /// <summary>
    /// K_FullScreenShild - для отображения заполняемого визуального проекта этикетки в широкоформатном исполнении.
    /// Класс залочен в размерах, полностью адаптирован на любой масштаб.
    /// 
    /// Сделано:
    /// 1. Возможность перемещения полей, подключено к MainWindow, в режиме редактирования, за пределами области этикетки.
    /// 2. Переключение фокуса на выбранное окно.
    /// 3. После перемещения полей, сохранение координат в БД запроса.
    /// 4. Команда ~Update Fields в MainWindow, обновляет данные поля по всем связанным окнам.
    ///
    /// </summary>
    public partial class K_FullScreenShild : Window
    {

        #region events and temporary procedures
        /// <summary>
        /// Raised with the chosen field's index after the user picks a field in this window.
        /// </summary>
        public event Action<int> FieldSelected;
        protected virtual void OnFieldSelected(int index) => FieldSelected?.Invoke(index);

        /// <summary>
        /// The arguments are the field index and the dX and dY of the finished drag.
        /// </summary>
        public event Action<int, int, int> FieldMoved;
        protected virtual void OnFieldMoved(int index, int dx, int dy) => FieldMoved?.Invoke(index, dx, dy);



        #endregion


        #region  variables
        private ShildClass local_shild;
        private DataBaseClass mShild;
        private int PPM;
        private int selectedFieldId;

        private readonly double _baseAspectRatio;
        private bool _isResizing;
        private Size _lastSize;
        #endregion

        #region standard constructor procedures
        public K_FullScreenShild(DataBaseClass _base, ShildClass _shild, int _ppm, int _selected, MainWindow _parent)
        {
            InitializeComponent();
            this.Owner = _parent;
            mShild = _base;
            local_shild = _shild;
            PPM = _ppm;
            selectedFieldId = _selected;
            int baseWidth = this.local_shild.shildWidth;
            int baseHeight = this.local_shild.shildHeight;
            // This width-to-height ratio is kept on every resize. A 100 by 50 label gives 2.0.
            _baseAspectRatio = (double)baseWidth/(double)baseHeight;

            // Stays zero when there is no primary screen, so the first real size still counts as a
            // change.
            _lastSize = new Size(0, 0);

            InitializeWindowSize();

            // The last field that is both selected and in use overrides _selected. If there is
            // none, _selected is kept. Field indexes here are field_list rows, kept in InnerIndex.
            for (int i = 0; i < _shild.Fields.Count; i++) if (_shild.Fields[i].isSelected && _shild.Fields[i].isUse == 1) selectedFieldId = _shild.Fields[i].InnerIndex;

            RedrawShild(selectedFieldId);
            Closing += OnClosing;

            WindowExtensions.EnableEscapeClose(this, _parent); 
            
            

        }

        private void  SubscribeToResizeEvents()
        {
            PropertyChanged += (s, e) =>
            {
                if (e.Property == WidthProperty || e.Property == HeightProperty)
                {
                    HandleResize(new Rect(Position.X, Position.Y, Width, Height));
                }

            };
        }


        private void InitializeWindowSize()
        {
            var screen = Screens.Primary;
            if (screen == null) return;

            var screenBounds = screen.Bounds;
            // Integer half of the screen height. A 1080-high screen with ratio 2.0 gives a
            // 540-high, 1080-wide window.
            var initialHeight = screenBounds.Height / 2;
            var initialWidth = initialHeight * _baseAspectRatio;

            _lastSize = new Size(initialWidth, initialHeight);

            // Width and Height are set inside one init batch so both are applied together.
            BeginInit();
            Width = initialWidth;
            Height = initialHeight;
            EndInit();
        }

        private void HandleResize(Rect newBounds)
        {
            // Setting Width or Height below raises the size change again, and this flag stops that
            // re-entry.
            if (_isResizing) return;

            var currentSize = new Size(newBounds.Width, newBounds.Height);
            if (currentSize == _lastSize) return;

            _isResizing = true;

            try
            {
                bool widthChanged = currentSize.Width != _lastSize.Width;
                bool heightChanged = currentSize.Height != _lastSize.Height;

                if (widthChanged && !heightChanged)
                {
                    // Изменена ширина
                    Height = currentSize.Width / _baseAspectRatio;
                    // Storing the adjusted size means the next resize is compared against what was
                    // actually applied.
                    _lastSize = new Size(currentSize.Width, Height);
                }
                else if (heightChanged && !widthChanged)
                {
                    // Изменена высота
                    Width = currentSize.Height * _baseAspectRatio;
                    _lastSize = new Size(Width, currentSize.Height);
                }
                else if (widthChanged && heightChanged)
                {
                    // Изменение обоих параметров
                    if (currentSize.Width / currentSize.Height > _baseAspectRatio)
                    {
                        // Приоритет ширине
                        var newHeight = currentSize.Width / _baseAspectRatio;
                        Height = newHeight;
                        _lastSize = new Size(currentSize.Width, newHeight);
                    }
                    else
                    {
                        // Приоритет высоте
                        var newWidth = currentSize.Height * _baseAspectRatio;
                        Width = newWidth;
                        _lastSize = new Size(newWidth, currentSize.Height);
                    }
                }
            }
            finally
            {
                _isResizing = false;
            }
        }



        #endregion


        #region  public procedures

        public void RedrawShild(int _selected)
        {
            selectedFieldId = _selected;
            // Leaves exactly one field flagged as selected. An index no field has clears every
            // flag.
            for (int i = 0; i < local_shild.Fields.Count; i++) local_shild.Fields[i].isSelected = local_shild.Fields[i].InnerIndex == _selected;
            fullscreen_shild_preview.RedrawShild(local_shild, _selected, PPM, mShild == null ? null : mShild.gfonts);
        }
        #endregion

        #region events procedures
        public void OnFieldSelect_Ending(object? sender, FieldSelectArgs e)
        {
            selectedFieldId = e.Index;
            for (int i = 0; i < local_shild.Fields.Count; i++) local_shild.Fields[i].isSelected = local_shild.Fields[i].InnerIndex == selectedFieldId;

            RedrawShild(selectedFieldId);
            OnFieldSelected(selectedFieldId);
        }


        private void OnFieldMove_Ending(object? sender, FieldMoveArgs e)
        {

            // The drag applies to selectedFieldId, not to an index from the event. When no field
            // has it the position is left as it is, but the redraw and FieldMoved still happen.
            var movedField = local_shild.Fields.FirstOrDefault(f => f.InnerIndex == selectedFieldId);
            if (movedField != null)
            {
                movedField.Xmm += e.DeltaX;
                movedField.Ymm += e.DeltaY;
                Common.ConsoleOut.WriteLine($"OnFieldMove_Ending: index = {selectedFieldId} dX={e.DeltaX}, dY={e.DeltaY}");
            }

            RedrawShild(selectedFieldId);
            OnFieldMoved(selectedFieldId, e.DeltaX, e.DeltaY);

        }


        /// <summary>
        /// Обновляем координаты полей на экране K_FullScreenShild, по спику индексов и типов полей.
        /// </summary>
        /// <param name="fc"> экземпляр класса FieldClass для которого будет обновлять параметры по UpdateFields</param>
        /// <param name="innerIndex"> int индекс параметра полей для обновления координат</param>
        /// <returns> bool если обновлен параметр true</returns>
        public bool UpdateField(FieldClass fc, int innerIndex)
        {
            // Copies the selection flag from the first field whose GlobalIndex matches. Returns
            // true only when that field's coordinates differed and were copied into fc.
            if (local_shild != null && innerIndex >= 0)
            {
                foreach (var field in local_shild.Fields)
                {
                    if (field.GlobalIndex == innerIndex)
                    {


                        fc.isSelected = field.isSelected; // временеый костыль 
                        if (fc.Xmm != field.Xmm | fc.Ymm != field.Ymm)
                        {

                            fc.Xmm = field.Xmm;
                            fc.Ymm = field.Ymm;
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                }
            }
            return false;
        }

        public void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            if(mShild?.fields == null) return; // защита для дизайнера формы

            foreach (FieldClass fld in this.local_shild.Fields)
            {
                // GlobalIndex is the field's index in mShild.fields, so unsaved fields (id 0) match too.
                var f = mShild.fields[fld.GlobalIndex];

                f.Xmm = fld.Xmm;
                f.Ymm = fld.Ymm;
            }





        }
        #endregion
    }


}
