/*
 * Turns a wheel delta into a fixed 72-unit offset change against its sign: +120 gives -72, and
 * zero gives zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ADProvisioningTool.Helpers;

internal static class MouseWheelScrollSettings
{
    public const double Step = 72.0;

    public static double GetOffsetChange(int wheelDelta) =>
        wheelDelta == 0 ? 0 : -Math.Sign(wheelDelta) * Step;
}
