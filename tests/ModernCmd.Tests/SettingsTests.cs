/*
 * Drives the settings dialog from a shown main window: one test fills every field and saves, the
 * other clears all histories and cancels. UiDriver steps answer the dialogs on a timer while
 * RunAction blocks in the modal loop. Dispose restores Spanish and the syvania theme, because
 * saving can change the process-wide language and theme that later tests rely on.
 */
namespace ModernCmd.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly MainForm _form;

    public SettingsTests()
    {
        TestEnvironment.ResetStorage();
        _form = new MainForm();
        _form.Show();
    }

    public void Dispose()
    {
        _form.Close();
        _form.Dispose();
        L.Use("es");
        ThemeManager.Use("syvania");
    }

    /// <summary>
    /// Finds a field by control name anywhere in the dialog; Single fails the test if the name is
    /// missing or repeated.
    /// </summary>
    private static T Field<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    [Fact]
    public void Saved_settings_come_back_with_the_key_only_protected()
    {
        UiDriver.WithDialogs(() => _form.RunAction("settings"), form =>
        {
            if (form is not SettingsForm)
            {
                // Returning false keeps this step waiting until the settings dialog is the top
                // modal form.
                return false;
            }
            // Options are picked by position, so reordering any list changes the expected tuple
            // below.
            Field<ComboBox>(form, "Language").SelectedIndex = 1;
            Field<ComboBox>(form, "ThemeName").SelectedIndex = 3;
            Field<ComboBox>(form, "AiProvider").SelectedIndex = 2;
            Field<TextBox>(form, "OpenRouterApiKey").Text = "  or-secret-9  ";
            Field<NumericUpDown>(form, "MaxAiHistory").Value = 42;
            Field<CheckBox>(form, "AiPanelVisible").Checked = false;
            Field<ComboBox>(form, "DefaultShell").SelectedIndex = 1;
            return UiDriver.Click<SettingsForm>("Guardar")(form);
        });

        var saved = SettingsStore.Load();
        Assert.Equal(("en", "amber", "OpenRouter", 42, false, "PowerShell"), (saved.Language, saved.ThemeName, saved.AiProvider, saved.MaxAiHistory, saved.AiPanelVisible, saved.DefaultShell));
        Assert.Equal("or-secret-9", saved.GetOpenRouterApiKey());
        Assert.DoesNotContain("or-secret-9", File.ReadAllText(StoragePaths.SettingsFile));
        // No OpenAI key was entered, so its protected field stays empty.
        Assert.Equal(string.Empty, saved.ProtectedOpenAiApiKey);

        // With the AI panel turned off, its generate button is hidden as soon as the dialog saves.
        Assert.False(UiDriver.Descendants(_form).OfType<Button>().First(button => button.Text == "Generar propuesta").Visible);
    }

    [Fact]
    public void Clear_histories_empties_the_files_and_the_open_lists()
    {
        HistoryStore.SaveCommands(["dir"]);
        HistoryStore.SaveAiHistory([new AiHistoryItem { Command = "dir" }]);
        _form.ExecutionHistory.Add(new ExecutedCommandItem { Command = "dir", Status = "completed" });
        ExecutionHistoryStore.Save(_form.ExecutionHistory, 1500);
        _form.CommandHistory.Add("dir");
        _form.AiHistory.Add(new AiHistoryItem());

        // The steps run in order: press the clear button, answer the confirmation box with Yes,
        // then close with Cancel. The clearing stays in effect even though the dialog is
        // cancelled.
        UiDriver.WithDialogs(() => _form.RunAction("settings"),
            UiDriver.Click<SettingsForm>("Vaciar historiales"),
            UiDriver.Answer(DialogResult.Yes),
            UiDriver.Click<SettingsForm>("Cancelar"));

        Assert.False(File.Exists(StoragePaths.CommandHistoryFile));
        Assert.False(File.Exists(StoragePaths.ExecutionHistoryFile));
        Assert.False(File.Exists(StoragePaths.AiHistoryFile));
        Assert.Empty(_form.CommandHistory);
        Assert.Empty(_form.ExecutionHistory);
        Assert.Empty(_form.AiHistory);
    }
}
