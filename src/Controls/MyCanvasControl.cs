namespace Elsavex.Controls {
    // Allows a control to show an adorner or close

    public interface MyCanvasControl {

        /// <summary>
        /// Implementers decide what closing means; the interface adds no ordering between Close and
        /// ShowAdorner.
        /// </summary>
        void Close();
        void ShowAdorner();
    }
}
