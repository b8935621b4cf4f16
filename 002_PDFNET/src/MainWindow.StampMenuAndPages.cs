/*
 * Handles interactive editing on the page canvas and in the page list: moving a line annotation by
 * its center thumb, toggling selection adorners, writing stamp and text positions into the data
 * tables, building the stamp context menu, rotating, deleting and reordering pages, and routing
 * mouse moves by canvas mode. A line drag runs in three steps. On start it logs an undo snapshot
 * of the placement row. On each delta it shifts the line and its thumbs. On completion it converts
 * the canvas coordinates into ratios of the centered page image, stores them and redraws. Rotating
 * and reordering pages first write an undo entry through Add2logRow. The thumb list `points`, the
 * floating stamps and the temporary shapes are shared with the mouse handlers.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Data.Common;
using System.Printing;

namespace PDFNET
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Wires the three drag events of the line's center thumb. The line's Tag carries the ID of
        /// its row in DataTableRectPlacement, and that ID links the drawn line to its stored
        /// placement.
        /// </summary>
        private void EnableCenterThumbDrag(Thumb center, Line line)
        {
            center.DragStarted += (s, e) =>
            {
                var sourceRows = viewModel.dataSet1.DataTableRectPlacement;
                var row = sourceRows.FirstOrDefault(r => r.ID == line.Tag);
                if (row != null)
                {
                    // The row's values from before the drag are serialized to JSON and logged as
                    // an "EditLine" entry, and the returned index becomes the current undo
                    // position. If no row matches the Tag, nothing is logged.
                    var itemsBeforeEdit = row.ItemArray;
                    string snapshot = Newtonsoft.Json.JsonConvert.SerializeObject(itemsBeforeEdit);
                    viewModel.undoIndex = viewModel.Add2logRow("EditLine", "DataTableRectPlacement", row.ID, null, snapshot, null);
                }
            };

            center.DragDelta += (s, e) =>
            {
                double dx = e.HorizontalChange;
                double dy = e.VerticalChange;

                // Both endpoints move by the same amount, so the line is translated without
                // changing its length or angle.
                line.X1 += dx;
                line.Y1 += dy;
                line.X2 += dx;
                line.Y2 += dy;

                // ✅ Keep thumbs in sync
                UpdateLineThumbPositions(line);
            };

            center.DragCompleted += (s, e) =>
            {
                // The page image sits centered in canvasGrid. The half of the leftover space is
                // the image's origin on the canvas. For example, a grid 1000 wide and an image 800
                // wide give offsetX = 100.
                double offsetX = (canvasGrid.ActualWidth - imagePage.ActualWidth) / 2;
                double offsetY = (canvasGrid.ActualHeight - imagePage.ActualHeight) / 2;

                // Endpoints are stored as fractions of the image size so they stay valid at any
                // zoom. With offsetX 100 and width 800, X1 = 300 gives (300 - 100) / 800 = 0.25.
                double newXRatio = (line.X1 - offsetX) / imagePage.ActualWidth;
                double newYRatio = (line.Y1 - offsetY) / imagePage.ActualHeight;
                double X2Ratio = (line.X2 - offsetX) / imagePage.ActualWidth;
                double Y2Ratio = (line.Y2 - offsetY) / imagePage.ActualHeight;

                viewModel.UpdatePlacementTable(line.Tag.ToString(), newXRatio, newYRatio, X2Ratio, Y2Ratio);

                // The overlay is rebuilt from the updated table, so the Line object dragged here
                // is replaced; Focus goes to the returned element.
                var redrawn = RedrawStampForCurrentPage(line.Tag.ToString());
                redrawn.Focus();
                UpdateLinePropertyWindow(line);
            };
        }
        /// <summary>
        /// Places the endpoint thumbs at points[0] and points[1] and the optional center thumb at
        /// points[2]. Each thumb is centered on its coordinate by subtracting half its size. Does
        /// nothing while fewer than two thumbs exist.
        /// </summary>
        private void UpdateLineThumbPositions(Line line)
        {
            if (points.Count < 2) return;

            double X1 = line.X1;
            double Y1 = line.Y1;
            double X2 = line.X2;
            double Y2 = line.Y2;

            // PointA
            var thumbA = points[0];
            Canvas.SetLeft(thumbA, X1 - thumbA.Width / 2);
            Canvas.SetTop(thumbA, Y1 - thumbA.Height / 2);

            // PointB
            var thumbB = points[1];
            Canvas.SetLeft(thumbB, X2 - thumbB.Width / 2);
            Canvas.SetTop(thumbB, Y2 - thumbB.Height / 2);

            // Center
            if (points.Count >= 3)
            {
                var center = points[2];
                // The center thumb goes at the midpoint. For example, (10,20)-(50,60) puts it at
                // (30,40).
                double centerX = (X1 + X2) / 2;
                double centerY = (Y1 + Y2) / 2;

                Canvas.SetLeft(center, centerX - center.Width / 2);
                Canvas.SetTop(center, centerY - center.Height / 2);
            }
        }
        /// <summary>
        /// Removes the adorners of an element that is already selected, and otherwise adds it to
        /// the selection, makes it the current element and adorns it. If the element has no adorner
        /// layer, the selection is still recorded but nothing is drawn.
        /// </summary>
        private void ToggleSelection(FrameworkElement fe)
        {
            if (fe == null) return;
            var adornerLayer = AdornerLayer.GetAdornerLayer(fe);
            if (selectedElements.Contains(fe))
            {
                ClearStampsAdorners(fe);
            }
            else
            {
                AddToSelection(fe);
                SelectedElement = fe;
                adornerLayer?.Add(new SelectionAdorner(fe));
            }
        }
        /// <summary>
        /// Writes new Left/Top values to the stamp row with the matching string ID, storing the
        /// values exactly as passed. bEdited is set even when no row matches.
        /// </summary>
        private void UpdateDataTableStampPlacement(string ID, double X, double Y)
        {
            var rows = viewModel.dataSet1.DataTableStampPlacement.AsEnumerable();
            var row = rows.FirstOrDefault(r => r.Field<string>("ID") == ID);

            if (row != null)
            {
                row["Left"] = X;
                row["Top"] = Y;
            }
            viewModel.bEdited = true;
        }
        /// <summary>
        /// Same as the stamp version, but for DataTableTextPlacement. An unmatched ID still marks
        /// the document as edited.
        /// </summary>
        private void UpdateDataTableTextPlacement(string ID, double X, double Y)
        {
            var rows = viewModel.dataSet1.DataTableTextPlacement.AsEnumerable();
            var row = rows.FirstOrDefault(r => r.Field<string>("ID") == ID);

            if (row != null)
            {
                row["Left"] = X;
                row["Top"] = Y;
            }
            viewModel.bEdited = true;
        }
        /// <summary>
        /// Menu items are keyed by their Tag, which holds the file path. A path that is already
        /// present gets its header rebuilt and keeps its Click handler, and a new path gets a new
        /// item. OfType&lt;MenuItem&gt; skips separators during the lookup.
        /// </summary>
        private void AddOrUpdateStampMenuItem(ItemsControl parent, string path, System.Data.DataTable SourceTbl, string? labeltext = null)
        {
            if (String.IsNullOrEmpty(labeltext)) labeltext = System.IO.Path.GetFileName(path);

            var existing = parent.Items.OfType<MenuItem>().FirstOrDefault(x => (string)x.Tag == path);
            if (existing != null)
            {
                UpdateStampMenuItem(existing, path, labeltext);
            }
            else {
                var newItem = makeStampMenuItem( path, SourceTbl, labeltext);
                parent.Items.Add(newItem);
            }
        }
        private MenuItem makeStampMenuItem(string path, System.Data.DataTable sourceTbl, string? labeltext = null)
        {
            // A source-less 32x32 image keeps the label aligned when the stamp file is missing.
            var img = new Image { Source = null, Width = 32, Height = 32, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            if (File.Exists(path))
                img = new Image { Source = Imaging.LoadStampImage(path), Width = 32, Height = 32, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            if (String.IsNullOrEmpty(labeltext)) labeltext = System.IO.Path.GetFileName(path);
            var label = new System.Windows.Controls.TextBlock { Text = labeltext, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            var stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            stackPanel.Children.Add(img);
            stackPanel.Children.Add(label);

            var menuItem = new MenuItem { Header = stackPanel, Tag = path };
            // The runtime type of the source table decides which table the click selects from. The
            // temporary stamp table is used only for DataTableTempStampDataTable, and every other
            // table falls back to DataTableStamp.
            if (sourceTbl is DataSet1.DataTableTempStampDataTable)
            {
                menuItem.Click += (s, arg) => { SelectStamp(path, viewModel.dataSet1.DataTableTempStamp); };
            }
            else
            {
                menuItem.Click += (s, arg) => { SelectStamp(path, viewModel.dataSet1.DataTableStamp); };
            }
            return menuItem;
        }
        /// <summary>
        /// Rebuilds the header with a freshly loaded image and the given label. The item's Tag and
        /// Click handler are left as they are.
        /// </summary>
        private void UpdateStampMenuItem(MenuItem item, string path, string labeltext)
        {
            var img = new Image { Source = Imaging.LoadStampImage(path), Width = 32, Height = 32, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            var label = new System.Windows.Controls.TextBlock { Text = labeltext, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            var stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            stackPanel.Children.Add(img);
            stackPanel.Children.Add(label);
            item.Header = null;
            item.Header = stackPanel;
        }

        private void btnStamp_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A new menu is built on every opening. The update path in AddOrUpdateStampMenuItem
            // therefore only triggers for a repeated filename within this pass. A temporary stamp
            // with the same path as a configured stamp updates that item instead of adding its
            // own.
            btnStamp.ContextMenu = new ContextMenu();

            // Add stamps from XML to contextMenu (only once)
            if (this.DataContext is mainViewModel vm)
            {
                // The stampsLoaded flag makes the XML load happen only on the first opening.
                if (!stampsLoaded)
                {
                    vm.LoadStampsFromXML();
                    stampsLoaded = true;
                }
                //add stamp from config
                List<DataSet1.DataTableStampRow> toBeRemoved = new List<DataSet1.DataTableStampRow>();
                foreach (DataRow row in vm.dataSet1.DataTableStamp.Rows)
                {
                    string filename = row["filename"].ToString();
                    if (!System.IO.File.Exists(filename))
                    {
                        // Rows whose files no longer exist are collected here and removed after
                        // the loop. Removing them inside the foreach would alter Rows while it is
                        // being enumerated.
                        toBeRemoved.Add((DataSet1.DataTableStampRow)row);
                        continue;
                    }
                    AddOrUpdateStampMenuItem(btnStamp.ContextMenu, filename, vm.dataSet1.DataTableStamp);
                }
                foreach (var row in toBeRemoved)
                {
                    vm.dataSet1.DataTableStamp.Rows.Remove(row);
                }

                //add stamp generated on-the-fly
                (btnStamp.ContextMenu).Items.Add(new Separator());
                List<DataSet1.DataTableTempStampRow> toBeRemovedTemp = new List<DataSet1.DataTableTempStampRow>();
                foreach (DataRow row in vm.dataSet1.DataTableTempStamp.Rows)
                {
                    string filename = row["filename"].ToString();
                    if (!System.IO.File.Exists(filename))
                    {
                        // Stale temporary stamp rows are deferred for the same reason as the
                        // configured ones.
                        toBeRemovedTemp.Add((DataSet1.DataTableTempStampRow)row);
                        continue;
                    }
                    AddOrUpdateStampMenuItem(btnStamp.ContextMenu, filename, vm.dataSet1.DataTableTempStamp);
                }

                foreach (var row in toBeRemovedTemp)
                {
                    vm.dataSet1.DataTableTempStamp.Rows.Remove(row);
                }
            }
        }

        private void RotateSelectedPage_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is mainViewModel vm)
            {
                if (vm.PageVM.SelectedPage != null)
                {
                    // The guard checks SelectedPage, but the page numbers of every selected page
                    // are logged. The log is written before rotating, so it records which pages
                    // the 90-degree turn applied to.
                    var selected = vm.PageVM.SelectedPages.Select(p => p.PageNumber).ToList();
                    string param1 = JsonConvert.SerializeObject(selected);
                    viewModel.undoIndex = viewModel.Add2logRow("RotatePage", null, param1);

                    vm.PageVM.RotateSelectedPage(90);
                    vm.bEdited = true;
                }
            }
        }

        private void DeletePage_Click(object sender, RoutedEventArgs e)
        {
            ExecuteDeletePage();
        }
        /// <summary>
        /// recordLOG lets a caller delete pages without adding a "DeletePage" snapshot to the log.
        /// </summary>
        private void ExecuteDeletePage(bool recordLOG = true)
        {
            if (this.DataContext is mainViewModel vm)
            {
                // The index is read before deletion so the list can select the page that follows
                // the removed ones.
                int? selectedIndex = vm.PageVM.SelectedPageIndex;
                if (recordLOG)
                {
                    LogPageSnapshot("DeletePage");
                }
                // The overlay and highlight canvases hold the drawings of the displayed page, so
                // they are cleared before its page is removed.
                canvasOverlay.Children.Clear();
                canvasHighlight.Children.Clear();
                vm.DeletePage(vm.PageVM.SelectedPages);

                // Pages are selected again only if some remain and an index was selected before
                // the delete.
                if (vm.PageVM.PdfPages.Count > 0 && selectedIndex != null)
                {
                    pagelistview_usercontrol.SelectNextAfterDelete((int)selectedIndex);
                }
            }
        }
        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is mainViewModel vm)
            {
                if (vm.PageVM.SelectedPages is ObservableCollection<PageRawInfo> selectedPages && selectedPages.Any())
                {
                    // Pages are sorted ascending so the lowest one is checked and moved first. If
                    // it is already page 1, the whole move is cancelled and nothing is logged.
                    var ordered = selectedPages.OrderBy(pg => pg.PageNumber).ToList();
                    if (ordered[0].PageNumber <= 1) { return; }
                    vm.bEdited = true;
                    // The log pairs the old numbers with the new ones in selection order. For
                    // example, pages [5,3] are logged as [5,3] -> [4,2].
                    List<int> param1List = vm.PageVM.SelectedPages.Select(p => p.PageNumber).ToList();
                    List<int> param2List = vm.PageVM.SelectedPages.Select(p => p.PageNumber - 1).ToList();
                    string param1 = JsonConvert.SerializeObject(param1List);
                    string param2 = JsonConvert.SerializeObject(param2List);
                    viewModel.undoIndex = viewModel.Add2logRow("PageUp", param1, param2);

                    MoveUp(ordered);
                }
            }
        }
        /// <summary>
        /// Processing the lowest page first means each page swaps with the unselected page above
        /// it, not with another selected page that is still waiting to move. PageNumber is only
        /// renumbered after the loop, by UpdatePageNumbers.
        /// </summary>
        private void MoveUp(List<PageRawInfo> ordered)
        {
            foreach (var page in ordered)
            {
                int newPageNumber = page.PageNumber - 1;
                int oriPageNumber = page.PageNumber;
                viewModel.DataTableStampPlacementRefresh(oriPageNumber, newPageNumber);// to be processed even zero, because of the spaces used to record newPageNumber

                // Page numbers start at 1 and the page collection index starts at 0.
                int index = oriPageNumber - 1;
                viewModel.PageVM.MovePageUp(index);
            }
            viewModel.PageVM.UpdatePageNumbers(true);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is mainViewModel vm)
            {
                //update tableStampPlacements table
                var selectedPages = vm.PageVM.SelectedPages;
                if (selectedPages == null || !selectedPages.Any()) { return; }
                // Sorted descending so the highest page moves first, the mirror of MoveUp. If the
                // highest page is already the last one, the move is cancelled.
                var ordered = vm.PageVM.SelectedPages
                                .OrderByDescending(pg => pg.PageNumber)
                                .ToList();
                if (ordered[0].PageNumber >= vm.PageVM.PdfPages.Count) { return; }
                List<int> param1List = vm.PageVM.SelectedPages.Select(p => p.PageNumber).ToList();
                // Target numbers are the old numbers plus one, logged in selection order. For
                // example, [2,4] becomes [3,5].
                List<int> param2List = vm.PageVM.SelectedPages.Select(p => p.PageNumber + 1).ToList();
                string param1 = JsonConvert.SerializeObject(param1List);
                string param2 = JsonConvert.SerializeObject(param2List);
                viewModel.undoIndex = viewModel.Add2logRow("PageDown", param1, param2);
                vm.bEdited = true;
                MoveDown(ordered);

            }
        }

        /// <summary>
        /// Moves the pages from highest to lowest, shifting each page's stamp placements to its new
        /// number before the page itself moves, then renumbers all pages once.
        /// </summary>
        private void MoveDown(List<PageRawInfo> ordered)
        {
            foreach (var page in ordered)
            {
                int newPageNumber = page.PageNumber + 1;
                int oriPageNumber = page.PageNumber;
                viewModel.DataTableStampPlacementRefresh(oriPageNumber, newPageNumber);// to be processed even zero, because of the spaces used to record newPageNumber

                int index = oriPageNumber - 1; // convert to 0-based
                viewModel.PageVM.MovePageDown(index);
            }
            viewModel.PageVM.UpdatePageNumbers(true);
        }

        private void canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.viewModel.PageVM.SelectedPage == null) { return; }
            // While a child element is being dragged, the event is left unhandled and the canvas
            // does nothing, so the child's own drag logic keeps working.
            if (isChildDragging)
            {
                e.Handled = false; // allow child's event to continue
                return;
            }
            if (viewModel.CurrentMode == CanvasMode.Stamp)
            {
                if (floatingStamp != null)
                {
                    var pos = e.GetPosition(canvasOverlay);
                    // The floating stamp follows the cursor with its center on the pointer.
                    Canvas.SetLeft(floatingStamp, pos.X - floatingStamp.Width / 2);
                    Canvas.SetTop(floatingStamp, pos.Y - floatingStamp.Height / 2);
                }
            }
            else if (viewModel.CurrentMode == CanvasMode.DrawText)
            {
                if (floatingStampTexts.Count > 0)
                {
                    var pos = e.GetPosition(canvasOverlay);
                    foreach (var fe in floatingStampTexts)
                    {
                        // Each floating text keeps the offset from the cursor that was stored in
                        // initialOffsets, so a group of texts moves together and keeps its layout.
                        var offset = initialOffsets[fe];
                        Canvas.SetLeft(fe, pos.X + offset.X - fe.ActualWidth / 2);
                        Canvas.SetTop(fe, pos.Y + offset.Y - fe.ActualHeight / 2);
                    }
                }
            }
            else if (viewModel.CurrentMode == CanvasMode.DrawRectangle)
            {
                if (tempRect != null)
                {
                    Point currentPoint = e.GetPosition(canvasOverlay);
                    // Taking the minimum and the absolute difference lets the rectangle be drawn
                    // in any direction. Start (100,100) and cursor (60,130) give left 60, top 100,
                    // width 40 and height 30.
                    var x = Math.Min(currentPoint.X, RectStartPoint.X);
                    var y = Math.Min(currentPoint.Y, RectStartPoint.Y);
                    var w = Math.Abs(currentPoint.X - RectStartPoint.X);
                    var h = Math.Abs(currentPoint.Y - RectStartPoint.Y);

                    Canvas.SetLeft(tempRect, x);
                    Canvas.SetTop(tempRect, y);
                    tempRect.Width = w;
                    tempRect.Height = h;
                }
            }
            else if (viewModel.CurrentMode == CanvasMode.DrawEllipse)
            {
                if (tempEllipse != null)
                {
                    Point currentPoint = e.GetPosition(canvasOverlay);
                    // Same normalization as the rectangle, applied to the ellipse's bounding box.
                    var x = Math.Min(currentPoint.X, EllipseStartPoint.X);
                    var y = Math.Min(currentPoint.Y, EllipseStartPoint.Y);
                    var w = Math.Abs(currentPoint.X - EllipseStartPoint.X);
                    var h = Math.Abs(currentPoint.Y - EllipseStartPoint.Y);

                    Canvas.SetLeft(tempEllipse, x);
                    Canvas.SetTop(tempEllipse, y);
                    tempEllipse.Width = w;
                    tempEllipse.Height = h;
                }
            }
            else if (viewModel.CurrentMode == CanvasMode.Line || viewModel.CurrentMode == CanvasMode.PolyLine)
            {
                UpdatePreviewLine(e);
            }
            else if (dragStart != null && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                Vector delta = e.GetPosition(canvasOverlay) - dragStart.Value;
                ApplyPan(delta);
            }
            else
            {
                // Change the cursor when hovering over a child item
                // Hit test to see if we're over a button/text
                var pt = e.GetPosition(canvasOverlay);
                // Only the topmost visual under the cursor is tested. OverrideCursor applies to
                // the whole application, so it is reset to null whenever nothing draggable is
                // under the pointer.
                var hit = VisualTreeHelper.HitTest(canvasOverlay, pt)?.VisualHit as FrameworkElement;

                if (hit != null)
                {
                    if (IsDraggableAnnotation(hit))
                    {
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
                    }
                    else
                    {
                        System.Windows.Input.Mouse.OverrideCursor = null;
                    }
                }
                else
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
            }
        }
        /// <summary>
        /// The check is by element type only. Any Rectangle, Line, TextBlock, Image or Ellipse
        /// returned by the hit test shows the hand cursor.
        /// </summary>
        private bool IsDraggableAnnotation(FrameworkElement fe)
        {
            // Add known types you allow to drag
            return fe is System.Windows.Shapes.Rectangle ||
                   fe is System.Windows.Shapes.Line ||
                   fe is System.Windows.Controls.TextBlock ||
                   fe is System.Windows.Controls.Image ||
                   fe is System.Windows.Shapes.Ellipse;
        }

        /// <summary>
        /// Draws a dashed rubber-band segment from the last placed point to the cursor. It needs at
        /// least one point, and returns early otherwise.
        /// </summary>
        private void UpdatePreviewLine(System.Windows.Input.MouseEventArgs e)
        {
            if (points.Count == 0)
                return;
            if (viewModel.CurrentMode == CanvasMode.Line || viewModel.CurrentMode == CanvasMode.PolyLine)
            {
                var currentMouse = e.GetPosition(canvasOverlay);

                // Create the preview line if it doesn't exist
                if (previewLine == null)
                {
                    previewLine = new Line
                    {
                        Stroke = System.Windows.Media.Brushes.Gray,
                        StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 2, 2 },
                    };

                    canvasOverlay.Children.Add(previewLine);
                    Panel.SetZIndex(previewLine, int.MaxValue); // Ensure it's always on top
                }

                // Update line from last point to cursor
                var lastPoint = points.Last();
                // Point thumbs are positioned by their top-left corner, so adding half the size
                // gives the thumb's center as the start of the segment.
                previewLine.X1 = Canvas.GetLeft(lastPoint) + lastPoint.Width / 2;
                previewLine.Y1 = Canvas.GetTop(lastPoint) + lastPoint.Height / 2;
                previewLine.X2 = currentMouse.X;
                previewLine.Y2 = currentMouse.Y;
            }
        }
    }
}
