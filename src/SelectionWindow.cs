/*
 * Lets the user drag out a rectangle with the left mouse button and returns it as SelectedArea.
 * Button down anchors startPoint and collapses the red outline, moves resize the outline while the
 * button is held, and button up stores the rectangle and ends the dialog with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BeldaVio
{
    public partial class SelectionWindow : Window
    {
        /// <summary>
        /// Set only on button up; until then it holds the default Rect at (0,0) with zero size.
        /// </summary>
        public Rect SelectedArea { get; private set; }
        /// <summary>
        /// The drag anchor, shared by all three handlers; it stays (0,0) until the first button
        /// press.
        /// </summary>
        private Point startPoint;
        private System.Windows.Shapes.Rectangle rectangle =
            new System.Windows.Shapes.Rectangle();
        public SelectionWindow()
        {
            InitializeComponent();
            rectangle.Stroke = Brushes.Red;
            rectangle.StrokeThickness = 2;
            // One outline is added once and reused for every drag.
            SelectionCanvas.Children.Add(rectangle);
            MouseLeftButtonDown += SelectionWindow_MouseLeftButtonDown;
            MouseMove += SelectionWindow_MouseMove;
            MouseLeftButtonUp += SelectionWindow_MouseLeftButtonUp;
        }
        private void SelectionWindow_MouseLeftButtonDown(object sender,
            MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(this);
            // Collapsing the outline here hides the previous drag's shape until the mouse moves.
            rectangle.Width = 0;
            rectangle.Height = 0;
            Canvas.SetLeft(rectangle, startPoint.X);
            Canvas.SetTop(rectangle, startPoint.Y);
        }
        private void SelectionWindow_MouseMove(object sender, MouseEventArgs e)
        {
            // Without this check, plain hovering would resize the outline.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            Point mousePos = e.GetPosition(this);
            // Min and Abs let the drag go in any direction while Width and Height stay
            // non-negative: start (100,50), mouse (40,80) gives left 40, top 50, width 60, height
            // 30.
            double x = Math.Min(mousePos.X, startPoint.X);
            double y = Math.Min(mousePos.Y, startPoint.Y);
            double width = Math.Abs(mousePos.X - startPoint.X);
            double height = Math.Abs(mousePos.Y - startPoint.Y);
            Canvas.SetLeft(rectangle, x);
            Canvas.SetTop(rectangle, y);
            rectangle.Width = width;
            rectangle.Height = height;
        }
        private void SelectionWindow_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            Point mousePos = e.GetPosition(this);
            // The window covers the screen from its top-left corner, so coordinates relative to it
            // are screen coordinates. A click without dragging yields a zero-size area and still
            // reports success.
            SelectedArea = new Rect(
                Math.Min(startPoint.X, mousePos.X),
                Math.Min(startPoint.Y, mousePos.Y),
                Math.Abs(mousePos.X - startPoint.X),
                Math.Abs(mousePos.Y - startPoint.Y));
            this.DialogResult = true;
            Close();
        }
    }
}
