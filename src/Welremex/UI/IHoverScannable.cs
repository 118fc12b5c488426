/*
 * Hover callbacks: one when hovering begins, taking the HoverScanner; one while it stays, with
 * seconds since it started; and one when it ends.
 */
namespace Welremex.UI
{
    public interface IHoverScannable
    {
        void OnBeginHover(HoverScanner hoverer);

        void OnStayHover(float secondsSinceStart);

        void OnEndHover();
    }
}
