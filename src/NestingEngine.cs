/*
 * Defines the input, settings and output types of sheet nesting. A NestingItem asks for a part a
 * given number of times. NestingConfig gives the sheet size, margin, spacing, rotation permission,
 * strategy and origin corner, and IsValid rejects geometry that leaves no usable area.
 * NestingResult collects the placed copies, the copies that did not fit, the utilization ratio and
 * a status message.
 */
using System.Collections.Generic;

namespace CalneDex
{
    public sealed class NestingItem
    {
        public CamPart Part { get; set; }
        public string Name { get; set; } = "";
        public int Quantity { get; set; } = 1;

        public NestingItem(CamPart part, int quantity = 1, string name = "")
        {
            Part = part;
            // Quantity is clamped to at least one here, so 0 or -3 becomes 1; the public setter
            // can still set any value later.
            Quantity = System.Math.Max(1, quantity);
            Name = name ?? "";
        }
    }

    public sealed class NestingConfig
    {
        public double SheetWidth { get; set; } = 1000;
        public double SheetHeight { get; set; } = 500;
        public double Margin { get; set; } = 5;
        public double Spacing { get; set; } = 2;
        public bool AllowRotate90 { get; set; } = true;
        public NestingStrategy Strategy { get; set; }
        public NestingOrigin Origin { get; set; }

        public bool IsValid(out string message)
        {
            if (SheetWidth <= 0 || SheetHeight <= 0)
            {
                message = "板材尺寸必须为正数。";
                return false;
            }
            if (Margin < 0 || Spacing < 0)
            {
                message = "边距和间距不能为负数。";
                return false;
            }
            // A margin is taken from both sides, so it must leave positive room: on a 1000 x 500
            // sheet a margin of 250 fails because 500 >= 500.
            if (Margin * 2 >= SheetWidth || Margin * 2 >= SheetHeight)
            {
                message = "边距相对于板材尺寸过大。";
                return false;
            }

            message = "OK";
            return true;
        }
    }

    public sealed class NestingResult
    {
        public List<NestingPlacement> Placements { get; set; } = new List<NestingPlacement>();
        public List<CamPart> UnplacedParts { get; set; } = new List<CamPart>();
        /// <summary>
        /// The nesting engine measures this against the area inside the margins, not the whole
        /// sheet.
        /// </summary>
        public double UtilizationRatio { get; set; }
        public Rect2D SheetBounds { get; set; }
        public string Message { get; set; } = "";
    }
}
