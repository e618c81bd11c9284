/*
 * Holds the drawing data of the environment menu icons as static tables, one array per icon. Each
 * part is a path string in the SVG path syntax (M, L, H, V, Q, C, A, Z) on a 24x24 grid, with its
 * fill and stroke colours as hex strings. The class holds data only and draws nothing itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>Small vector icons for the environment menus. Each entry lists
/// the parts of a 24x24 icon outline as (geometry, fill, stroke) triples;
/// an empty fill means not filled.</summary>
internal static class RoomIcons
{
    /// <summary>
    /// Shared grey stroke for the neutral outlines of the Radio mast, the Obstacles wall and the
    /// Picture and Gif frames.
    /// </summary>
    const string Line = "#5F5E5A";

    public static readonly (string Data, string Fill, string Stroke)[] Room =
    [
        ("M3,8 L12,3 L21,8 L21,16 L12,21 L3,16 Z", "#F4DDBF", "#8A5A2B"),
        ("M3,8 L12,13 L21,8 M12,13 L12,21", "", "#8A5A2B"),
    ];

    public static readonly (string Data, string Fill, string Stroke)[] Surfaces =
    [
        ("M3,5 H21 V19 H3 Z", "#E3B27A", "#8A5A2B"),
        ("M3,9.7 H21 M3,14.3 H21 M9,5 V9.7 M15,9.7 V14.3 M9,14.3 V19", "", "#8A5A2B"),
    ];

    public static readonly (string Data, string Fill, string Stroke)[] Radio =
    [
        ("M12,10 L12,21 M8,21 H16", "", Line),
        ("M8.5,5.5 Q6,9 8.5,12.5 M15.5,5.5 Q18,9 15.5,12.5 M5.5,3 Q1.5,9 5.5,15 M18.5,3 Q22.5,9 18.5,15", "", "#185FA5"),
        ("M10.5,9 A1.5,1.5 0 1 1 13.5,9 A1.5,1.5 0 1 1 10.5,9 Z", "#D85A30", "#993C1D"),
    ];

    public static readonly (string Data, string Fill, string Stroke)[] Antenna =
    [
        ("M20.5,12 A8.5,8.5 0 1 1 16.9,5.04", "", "#185FA5"),
        ("M18.04,3.36 L19.4,6.75 L15.76,6.64 Z", "#185FA5", "#185FA5"),
        ("M6.5,13 L12,9.8 L17.5,13 L12,16.2 Z", "#5E9E2E", "#27500A"),
        ("M9,13.2 L12.3,11.3 L14.2,12.4 M10.9,12.1 L12.6,13.1", "", "#F2C14E"),
    ];

    public static readonly (string Data, string Fill, string Stroke)[] Position =
    [
        ("M12,22 C12,22 5,14.5 5,9.5 A7,7 0 0 1 19,9.5 C19,14.5 12,22 12,22 Z", "#F09595", "#A32D2D"),
        ("M9.5,9.5 A2.5,2.5 0 1 1 14.5,9.5 A2.5,2.5 0 1 1 9.5,9.5 Z", "#FFFFFF", "#A32D2D"),
    ];

    public static readonly (string Data, string Fill, string Stroke)[] Obstacles =
    [
        ("M3,6 L11,6 L11,21 L3,21 Z", "#D3D1C7", Line),
        ("M3,13.5 L11,13.5 M7,9 L7,10.5 M7,16.5 L7,18", "", Line),
        ("M17,4.5 A2,2 0 1 1 17,8.5 A2,2 0 1 1 17,4.5 Z", "#F5C4B3", "#993C1D"),
        ("M14,21 L14,13 Q14,10 17,10 Q20,10 20,13 L20,21 Z", "#F5C4B3", "#993C1D"),
    ];

    public static readonly (string Data, string Fill, string Stroke)[] Picture =
    [
        ("M3,8 H7.5 L9.5,5 H14.5 L16.5,8 H21 V19 H3 Z", "#D3D1C7", Line),
        ("M8.5,13 A3.5,3.5 0 1 1 15.5,13 A3.5,3.5 0 1 1 8.5,13 Z", "#FFFFFF", Line),
    ];

    public static readonly (string Data, string Fill, string Stroke)[] Gif =
    [
        ("M3,5 H21 V19 H3 Z", "#D3D1C7", Line),
        ("M10,9 L15.5,12 L10,15 Z", "#3B6D11", "#27500A"),
    ];
}
