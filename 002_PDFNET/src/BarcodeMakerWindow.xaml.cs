/*
 * Dialog window around BarcodeMakerViewModel. On OK it encodes the current preview to PNG bytes,
 * exposes them through ResultPng, and closes with DialogResult true. A caller should therefore
 * check ResultPng for null even after a true result, because an empty or failed preview yields no
 * image.
 */
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BarcodeStandard;
using Microsoft.VisualBasic;
using QRCoder;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragEventHandler = System.Windows.DragEventHandler;
using IDataObject = System.Windows.IDataObject;
using MessageBox = System.Windows.MessageBox;

namespace PDFNET
{
    public partial class BarcodeMakerWindow : System.Windows.Window
    {
        public BarcodeMakerWindow()
        {
            InitializeComponent();
            DataContext = new BarcodeMakerViewModel();

            //ここだけなぜか動くのでこのまま放置
            textbox_data.Focus();
        }
        public byte[] ResultPng { get; private set; }

        private void OnOkClick()
        {
            ResultPng = ConvertImageSourceToPng((BarcodeMakerViewModel)DataContext);
            DialogResult = true;
            // Windowを閉じる
            Close();
        }

        //プレビュー画像を PNG に変換する
        private byte[] ConvertImageSourceToPng(BarcodeMakerViewModel vm)
        {
            // With no preview, OK still succeeds but ResultPng stays null.
            if (vm.PreviewImage is null)
            {
                return null;
            }
            // Only a BitmapSource can be encoded; both preview generators produce BitmapImage,
            // which qualifies.
            if (vm?.PreviewImage is not BitmapSource bmpSource)
            {
                return null; // 画像がない
            }
            using (var stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                // The preview is written as a single PNG frame.
                encoder.Frames.Add(BitmapFrame.Create(bmpSource));
                encoder.Save(stream);

                return stream.ToArray();
            }
        }

        private void Button_OK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnOkClick();
        }
    }
}
