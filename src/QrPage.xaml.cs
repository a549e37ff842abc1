/*
 * Turns typed text into a QR code image and reads QR codes back from picked image files. Each text
 * change re-encodes the whole text with ZXing and converts the resulting bit matrix into a
 * WriteableBitmap. That bitmap is kept in _lastGenerated, and the copy and save handlers re-encode
 * it as PNG. Blank text or an encoding failure clears that field and hides the image and both
 * buttons. The scan path decodes a picked file to RGBA bytes, binarizes them and asks ZXing for a
 * QR result, showing either the decoded text or an error bar.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace PrimeStamp.Views;

public sealed partial class QrPage : Page
{
    /// <summary>
    /// The bitmap currently on screen, or null when nothing valid is shown; the copy and save
    /// handlers do nothing while it is null.
    /// </summary>
    private WriteableBitmap? _lastGenerated;

    public QrPage()
    {
        InitializeComponent();
    }

    private void OnGenerateTextChanged(object sender, TextChangedEventArgs e)
    {
        var text = GenerateInput.Text ?? string.Empty;
        // Whitespace-only input counts as empty, so typing "   " hides the image rather than
        // encoding spaces.
        if (string.IsNullOrWhiteSpace(text))
        {
            GeneratedImage.Visibility = Visibility.Collapsed;
            CopyImageButton.Visibility = Visibility.Collapsed;
            SaveImageButton.Visibility = Visibility.Collapsed;
            _lastGenerated = null;
            return;
        }

        try
        {
            // Asks for a 240 by 240 code with a margin of 2; the bitmap below takes whatever size
            // the returned matrix actually has.
            var writer = new ZXing.BarcodeWriterGeneric
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = 240,
                    Height = 240,
                    Margin = 2
                }
            };
            var matrix = writer.Encode(text);
            var bmp = BitMatrixToWriteable(matrix);
            GeneratedImage.Source = bmp;
            GeneratedImage.Visibility = Visibility.Visible;
            CopyImageButton.Visibility = Visibility.Visible;
            SaveImageButton.Visibility = Visibility.Visible;
            _lastGenerated = bmp;
        }
        catch
        {
            // Any exception from encoding, such as text that does not fit in a QR code, resets the
            // page to the same state as blank input.
            GeneratedImage.Visibility = Visibility.Collapsed;
            CopyImageButton.Visibility = Visibility.Collapsed;
            SaveImageButton.Visibility = Visibility.Collapsed;
            _lastGenerated = null;
        }
    }

    /// <summary>
    /// Writes four bytes per matrix cell, all 0 for a set bit and all 255 otherwise, with alpha
    /// always 255; in a 240-wide matrix, cell (3, 1) starts at byte (1 * 240 + 3) * 4 = 972.
    /// </summary>
    private static WriteableBitmap BitMatrixToWriteable(ZXing.Common.BitMatrix matrix)
    {
        var w = matrix.Width;
        var h = matrix.Height;
        var bmp = new WriteableBitmap(w, h);
        var pixels = new byte[w * h * 4];

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                bool dark = matrix[x, y];
                byte v = dark ? (byte)0 : (byte)255;
                int i = (y * w + x) * 4;
                // The three colour bytes are equal, so the result is grey-scale whatever the
                // channel order of the pixel buffer.
                pixels[i] = v;
                pixels[i + 1] = v;
                pixels[i + 2] = v;
                pixels[i + 3] = 255;
            }
        }

        using var stream = bmp.PixelBuffer.AsStream();
        stream.Write(pixels, 0, pixels.Length);
        // Invalidate makes the image redraw after its buffer was overwritten through the stream.
        bmp.Invalidate();
        return bmp;
    }

    private async void OnCopyGeneratedClick(object sender, RoutedEventArgs e)
    {
        if (_lastGenerated is null) return;

        var png = new InMemoryRandomAccessStream();
        // The clipboard takes a stream reference rather than a bitmap object, so the pixels are
        // first encoded as PNG into memory; premultiplied alpha changes nothing here because every
        // alpha byte is 255.
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)_lastGenerated.PixelWidth,
            (uint)_lastGenerated.PixelHeight,
            96, 96,
            _lastGenerated.PixelBuffer.ToArray());
        await encoder.FlushAsync();

        var pkg = new DataPackage();
        pkg.SetBitmap(RandomAccessStreamReference.CreateFromStream(png));
        Clipboard.SetContent(pkg);
    }

    private async void OnSaveGeneratedClick(object sender, RoutedEventArgs e)
    {
        if (_lastGenerated is null) return;

        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            SuggestedFileName = "primestamp-qr"
        };
        picker.FileTypeChoices.Add("PNG", new List<string> { ".png" });

        // WinUI desktop pickers must be tied to a window handle before they open; this relies on
        // App.MainWindow having been set.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        if (file is null) return;

        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        // Saving over a larger file must not leave its old bytes after the new PNG.
        stream.Size = 0;
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);

        // Uses the same pixel format and 96 DPI as the copy handler, so the file and the clipboard
        // receive the same image.
        byte[] pixels = _lastGenerated.PixelBuffer.ToArray();
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)_lastGenerated.PixelWidth,
            (uint)_lastGenerated.PixelHeight,
            96, 96,
            pixels);
        await encoder.FlushAsync();
    }

    private async void OnPickImageClick(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.List
        };
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".webp");
        picker.FileTypeFilter.Add(".bmp");

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        // Closes any earlier error before the pick, so a cancelled pick leaves no stale message on
        // screen.
        ScanErrorBar.IsOpen = false;

        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        try
        {
            using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Rgba8 is requested so the byte order matches the RGBA32 format passed to ZXing
            // below.
            var softBitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Rgba8,
                BitmapAlphaMode.Premultiplied);

            int w = softBitmap.PixelWidth;
            int h = softBitmap.PixelHeight;
            // Sized at four bytes per pixel to receive the whole bitmap; a 100 by 50 image needs
            // 20000 bytes.
            var pixels = new byte[w * h * 4];
            softBitmap.CopyToBuffer(pixels.AsBuffer());

            var luminance = new ZXing.RGBLuminanceSource(
                pixels, w, h, ZXing.RGBLuminanceSource.BitmapFormat.RGBA32);
            // HybridBinarizer picks thresholds per local block, which helps with uneven lighting
            // in photos.
            var binary = new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(luminance));

            var reader = new ZXing.MultiFormatReader();
            // Limiting the hints to QR_CODE stops the reader from reporting other barcode formats.
            var hints = new Dictionary<ZXing.DecodeHintType, object>
            {
                { ZXing.DecodeHintType.POSSIBLE_FORMATS, new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE } }
            };

            var result = reader.decode(binary, hints);

            // A null result and an empty decoded text are both treated as no code found.
            if (result is null || string.IsNullOrEmpty(result.Text))
            {
                ScanErrorBar.Message = "No QR code detected in that image.";
                ScanErrorBar.IsOpen = true;
                DecodedTextBox.Visibility = Visibility.Collapsed;
                return;
            }

            DecodedTextBox.Text = result.Text;
            DecodedTextBox.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Failures while opening, decoding or reading the file show their message in the bar
            // and hide any earlier decoded text.
            ScanErrorBar.Message = "Scan failed: " + ex.Message;
            ScanErrorBar.IsOpen = true;
            DecodedTextBox.Visibility = Visibility.Collapsed;
        }
    }
}
