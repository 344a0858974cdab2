using System;

namespace App.Compressor;

internal static class SupportLauncher
{
    // URL do Ko-fi (doação) do projeto.
    internal const string SupportUrl = "https://ko-fi.com/example-project";

    // Abre o Ko-fi no navegador padrão do sistema. Se nenhum navegador estiver disponível, mantém
    // a tela aberta e mostra o link para o usuário copiar.
    internal static void OpenSupportPage(System.Windows.Forms.IWin32Window owner)
    {
        // Any of these three failures leaves the window open and shows the link instead, so the
        // user still has a way to reach the page.
        try
        {
            // UseShellExecute must be true so the URL goes to the default browser; with false,
            // Process.Start would try to run the link as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SupportUrl) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {
            System.Windows.Forms.MessageBox.Show(owner, ArchiveBrowser.Localizer.Localize("Não foi possível abrir o navegador automaticamente.\n\nAcesse: ", "Could not open the browser automatically.\n\nVisit: ") + SupportUrl, ArchiveBrowser.Localizer.Localize("Apoiar", "Support"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
