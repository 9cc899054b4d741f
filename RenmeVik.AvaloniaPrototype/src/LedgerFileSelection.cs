/*
 * Declares an immutable positional record holding a destination, a key, a source and an encryption
 * flag, with value equality and init-only properties generated from its parameters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RenmeVik.Infrastructure;
using RenmeVik.Infrastructure.Persistence;
using PDFiumCore;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;


namespace RenmeVik.AvaloniaPrototype;

/// <summary>
/// Being internal and sealed, it is visible only inside this assembly and cannot be subclassed.
/// </summary>
internal sealed record LedgerFileSelection(string Destination, string Key, string Source, bool Encrypt);
