/*
 * Declares the Tool choices; with no explicit values, Select is 0 and Pan is 8.
 */

namespace SimpleSignman;

public enum Tool { Select, Eraser, Text, Rect, Ellipse, Line, PickColor, MagicErase, Pan }
