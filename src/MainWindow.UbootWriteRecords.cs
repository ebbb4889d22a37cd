/*
 * Declares two immutable records with value equality, nested in the window.
 */
using System;
using System.Windows;

namespace GatewayProductionTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// Build derives the four word strings from one input string.
    /// </summary>
    private sealed record UbootModelWriteDefinition(
        string MarkerHex,
        string ExistingHex,
        Func<string, UbootWriteWords> Build);

    private sealed record UbootWriteWords(
        string W0908,
        string W090C,
        string W0910,
        string W0914);
}
