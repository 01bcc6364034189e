/*
 * Holds one clickable rectangle together with an action string and a payload string, all fixed in
 * the constructor because the setters are private.
 */
using System.Drawing;

namespace ExamClock
{
    /// <summary>
    /// 绘制时登记的可点击区域。
    /// </summary>
    public sealed class ClickRegion
    {
        public ClickRegion(RectangleF rect, string action, string payload)
        {
            Rect = rect;
            Action = action;
            Payload = payload;
        }

        public RectangleF Rect { get; private set; }

        public string Action { get; private set; }

        public string Payload { get; private set; }
    }
}
