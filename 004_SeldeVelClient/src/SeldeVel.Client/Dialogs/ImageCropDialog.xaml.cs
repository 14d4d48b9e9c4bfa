/*
 * Lets the user frame an image inside a fixed 330 by 330 crop area and returns the framed result
 * as PNG bytes. Loading scales the image to cover the area and centres it. Dragging moves the
 * image translation, and the zoom slider rescales it around the area's centre. Both clamp the
 * translation so the area stays covered, or so the image stays centred along an axis where it is
 * smaller. Accepting hides the overlay shapes, renders the crop grid, and stores the encoded bytes
 * for the caller to read after a true dialog result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.Dialogs;

public partial class ImageCropDialog : Window
{
    /// <summary>
    /// Pointer position relative to the crop grid at the previous drag step; each move applies only
    /// the change since then.
    /// </summary>
    private Point _lastMousePosition;
    private bool _isDragging;
    /// <summary>
    /// Set only when Accept succeeds, so it stays null after cancel or a failed render.
    /// </summary>
    private byte[]? _croppedImageBytes;

    public byte[]? CroppedImageBytes => _croppedImageBytes;

    public ImageCropDialog(byte[] rawImageBytes)
    {
        InitializeComponent();
        ModalBackdrop.Attach(this);
        LoadImage(rawImageBytes);
    }

    private void LoadImage(byte[] rawImageBytes)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, and Freeze then makes the bitmap
            // read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(rawImageBytes);
            bitmap.EndInit();
            bitmap.Freeze();

            SourceImage.Source = bitmap;

            double imgWidth = bitmap.PixelWidth;
            double imgHeight = bitmap.PixelHeight;

            SourceImage.Width = imgWidth;
            SourceImage.Height = imgHeight;

            // The larger ratio makes the image cover the area: a 660 by 440 image gives 0.5 and
            // 0.75, so scale 0.75 makes it 495 by 330.
            double scaleX = 330.0 / imgWidth;
            double scaleY = 330.0 / imgHeight;
            double scale = Math.Max(scaleX, scaleY);

            ImgScale.ScaleX = scale;
            ImgScale.ScaleY = scale;

            // Centres the scaled image; in that example X is (330 - 495) / 2 = -82.5 and Y is 0.
            ImgTranslate.X = (330.0 - (imgWidth * scale)) / 2.0;
            ImgTranslate.Y = (330.0 - (imgHeight * scale)) / 2.0;

            // The cover scale is the slider's lowest value, so zooming out cannot uncover the
            // area; the slider allows up to five times that scale.
            ZoomSlider.Minimum = scale;
            ZoomSlider.Maximum = scale * 5.0;
            ZoomSlider.Value = scale;
        }
        catch (Exception ex)
        {
            SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("profile.cropLoadFailed"), ex);
            // The close waits until the window has loaded, so the dialog shuts right after it
            // appears.
            Loaded += (_, _) => Close();
        }
    }

    private void CropGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _lastMousePosition = e.GetPosition(CropGrid);
        _isDragging = true;
        // Capturing the mouse keeps move and release events coming to the grid while the pointer
        // is outside it.
        CropGrid.CaptureMouse();
        e.Handled = true;
    }

    private void CropGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;

        Point currentMousePosition = e.GetPosition(CropGrid);
        double diffX = currentMousePosition.X - _lastMousePosition.X;
        double diffY = currentMousePosition.Y - _lastMousePosition.Y;

        double newX = ImgTranslate.X + diffX;
        double newY = ImgTranslate.Y + diffY;

        double scale = ImgScale.ScaleX;
        double scaledWidth = SourceImage.Width * scale;
        double scaledHeight = SourceImage.Height * scale;

        // A scaled width of at least 330 clamps X between 330 minus the width and 0, so no gap
        // opens at either edge; width 495 limits X to -165 through 0.
        if (scaledWidth >= 330.0)
        {
            newX = Math.Clamp(newX, 330.0 - scaledWidth, 0.0);
        }
        else
        {
            // An image narrower than the area cannot be dragged on this axis and stays centred.
            newX = (330.0 - scaledWidth) / 2.0;
        }

        if (scaledHeight >= 330.0)
        {
            newY = Math.Clamp(newY, 330.0 - scaledHeight, 0.0);
        }
        else
        {
            newY = (330.0 - scaledHeight) / 2.0;
        }

        ImgTranslate.X = newX;
        ImgTranslate.Y = newY;

        _lastMousePosition = currentMousePosition;
        e.Handled = true;
    }

    private void CropGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging)
        {
            _isDragging = false;
            CropGrid.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips value changes that arrive before the transforms exist or before LoadImage has
        // sized the image.
        if (ImgScale != null && ImgTranslate != null && SourceImage != null && SourceImage.Width > 0.0)
        {
            double oldScale = ImgScale.ScaleX;
            double newScale = e.NewValue;

            ImgScale.ScaleX = newScale;
            ImgScale.ScaleY = newScale;

            if (oldScale > 0.0)
            {
                double cropCenter = 165.0;
                // Scales about the centre point 165 so the image point under it stays put: X =
                // -82.5 at scale 0.75 zoomed to 1.5 gives 165 - 247.5 * 2 = -330, within the clamp
                // range -660 through 0.
                double newTranslateX = cropCenter - ((cropCenter - ImgTranslate.X) * (newScale / oldScale));
                double newTranslateY = cropCenter - ((cropCenter - ImgTranslate.Y) * (newScale / oldScale));

                double scaledWidth = SourceImage.Width * newScale;
                double scaledHeight = SourceImage.Height * newScale;

                if (scaledWidth >= 330.0)
                {
                    newTranslateX = Math.Clamp(newTranslateX, 330.0 - scaledWidth, 0.0);
                }
                else
                {
                    newTranslateX = (330.0 - scaledWidth) / 2.0;
                }

                if (scaledHeight >= 330.0)
                {
                    newTranslateY = Math.Clamp(newTranslateY, 330.0 - scaledHeight, 0.0);
                }
                else
                {
                    newTranslateY = (330.0 - scaledHeight) / 2.0;
                }

                ImgTranslate.X = newTranslateX;
                ImgTranslate.Y = newTranslateY;
            }
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The overlay and dashed circle are hidden so they are left out of the rendered
            // picture, then shown again once rendering is done.
            OverlayPath.Visibility = Visibility.Collapsed;
            DashedCircle.Visibility = Visibility.Collapsed;

            // Applies the visibility change before the grid is rendered.
            CropGrid.UpdateLayout();

            // At 96 dpi each device-independent unit of the grid becomes one pixel, so the output
            // is 330 by 330 pixels whatever the source resolution.
            var renderTarget = new RenderTargetBitmap(330, 330, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(CropGrid);

            OverlayPath.Visibility = Visibility.Visible;
            DashedCircle.Visibility = Visibility.Visible;

            var cropped = new CroppedBitmap(renderTarget, new Int32Rect(0, 0, 330, 330));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(cropped));

            using (var memoryStream = new MemoryStream())
            {
                encoder.Save(memoryStream);
                _croppedImageBytes = memoryStream.ToArray();
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with no bytes stored, so the user can try again or
            // cancel.
            SeldeVel.Client.Dialogs.ConfirmDialog.Error(Loc.T("profile.cropFailed"), ex);
        }
    }
}
