/*
 * Shows a dialog where the user picks an edition and an environment from the setup's application
 * list, then turns that pair back into an application id. The edition list holds the distinct
 * editions in setup.Applications, and the environment list has two fixed entries.
 */
using BRADERIO.Launcher.Platform.Core.Models;

namespace BRADERIO.Launcher.Platform.Windows;

internal sealed class ApplicationSelectorForm : Form
{
    private readonly ComboBox editions = new() { DropDownStyle = ComboBoxStyle.DropDownList, Left = 120, Top = 85, Width = 280 };
    private readonly ComboBox channels = new() { DropDownStyle = ComboBoxStyle.DropDownList, Left = 120, Top = 125, Width = 280 };
    private readonly SetupConfig setup;

    /// <summary>
    /// Index 0 ("DEV / QA") maps to channel "dev" and any other index maps to "stable". First
    /// throws if no application has the chosen edition with that channel.
    /// </summary>
    public string SelectedApplicationId => setup.Applications.First(a => a.Edition == (string)editions.SelectedItem && a.Channel == (channels.SelectedIndex == 0 ? "dev" : "stable")).ApplicationId;

    public ApplicationSelectorForm(SetupConfig value)
    {
        setup = value; Text = setup.Title; Width = 460; Height = 245; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        // If the application list is empty, there is no item at index 0, so setting SelectedIndex
        // throws.
        editions.Items.AddRange(setup.Applications.Select(a => a.Edition).Distinct().ToArray()); editions.SelectedIndex = 0;
        channels.Items.AddRange(["DEV / QA", "Production"]); channels.SelectedIndex = 0;
        Button launch = new() { Text = "Launch", Left = 310, Top = 165, Width = 90, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", Left = 210, Top = 165, Width = 90, DialogResult = DialogResult.Cancel };
        Controls.AddRange([new Label { Text = setup.Title, Left = 24, Top = 20, Width = 390, Height = 30 }, new Label { Text = "Edition", Left = 24, Top = 90, Width = 85 }, editions, new Label { Text = "Environment", Left = 24, Top = 130, Width = 90 }, channels, cancel, launch]);
        AcceptButton = launch; CancelButton = cancel;
    }
}
