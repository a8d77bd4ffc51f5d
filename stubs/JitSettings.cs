/*
 * The compiler's IL stays optimised, the shape the plugin's transpilers look for, but the JIT
 * does not optimise this assembly: it would otherwise inline a small game method into its caller
 * past the Harmony patch on it.
 */
[assembly: System.Diagnostics.Debuggable(System.Diagnostics.DebuggableAttribute.DebuggingModes.DisableOptimizations)]
