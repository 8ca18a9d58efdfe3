/*
 * Carries a status text and a percent, both set by the constructor.
 */
namespace ObriTro {
    sealed class ToolProgress { public string Text; public int Percent; public ToolProgress(string text, int percent) { Text = text; Percent = percent; } }
}
