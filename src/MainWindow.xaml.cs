/*
 * Runs the settings window. On load it fills the controls from the saved state and a snapshot of
 * the live configuration. After that, any edit marks the form dirty, and the main button then
 * means activate, save, fix or deactivate. Applying checks the targets and folders, builds a
 * GatewayConfiguration from the controls and hands it to the configuration service. It then
 * reloads the saved state, tests the gateway and restarts the desktop app when that target is on.
 * The API key sits in a masked box and a plain box kept in step under _syncingKey, and _busy stops
 * a second long operation from starting while one runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built in the constructor from the default paths, the user environment and the policy store;
    /// it does all loading, applying, inspecting and restoring.
    /// </summary>
    private readonly ClaudeConfigurationService _configuration;
    private readonly GatewayApiClient _gateway = new();
    private readonly WindowsIntegrationService _windows = new();
    /// <summary>
    /// Last saved state from LoadState, reloaded after every apply or deactivate; the folder picker
    /// replaces its WorkspaceFolders before anything is saved.
    /// </summary>
    private PersistedState _state = new();
    /// <summary>
    /// Set by any control edit after loading; together with _state.Activated it decides what the
    /// apply button does.
    /// </summary>
    private bool _dirty;
    private bool _busy;
    private bool _revealed;
    /// <summary>
    /// Starts true so change events raised while the controls are filled neither mark the form
    /// dirty nor recompute target availability.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// While set, the two key boxes' change handlers return early, so copying text between them in
    /// code neither loops nor marks the form dirty.
    /// </summary>
    private bool _syncingKey;
    /// <summary>
    /// Copies the last snapshot's Activated flag and chooses between "Salvar alterações" and
    /// "Corrigir conexão".
    /// </summary>
    private bool _configurationHealthy;

    public MainWindow()
    {
        InitializeComponent();
        _configuration = new ClaudeConfigurationService(
            ConfigurationPaths.CreateDefault(),
            new WindowsUserEnvironment(),
            new WindowsClaudePolicyStore());
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => LoadCurrentState();

    private void LoadCurrentState()
    {
        _loading = true;
        _state = _configuration.LoadState();
        var snapshot = _configuration.Inspect();

        BaseUrlText.Text = string.IsNullOrWhiteSpace(_state.BaseUrl) ? "https://gateway.example" : _state.BaseUrl;
        SetSelectedModel(_state.DefaultModel);
        DesktopTargetToggle.IsChecked = _state.ClaudeDesktopEnabled;
        CliTargetToggle.IsChecked = _state.ClaudeCodeEnabled;
        // Developer mode shows as on if either the saved state or the live configuration has it.
        DeveloperToggle.IsChecked = _state.DeveloperModeEnabled || snapshot.DeveloperModeEnabled;
        FolderToggle.IsChecked = _state.FolderAccessEnabled;
        // The key comes from the live configuration, not from the saved state.
        SetApiKey(snapshot.ApiKey ?? string.Empty);
        UpdateFolderSubtitle();
        // Must run before UpdateApplyButton, because it sets _configurationHealthy, which the
        // button label reads.
        UpdateConnectionVisual(snapshot);
        UpdateTargetAvailability();
        // Saved as activated but not active live means the form starts dirty: with Activated true
        // in state and false in the snapshot, the button reads "Corrigir conexão" instead of
        // offering to deactivate.
        _dirty = _state.Activated && !snapshot.Activated;
        UpdateApplyButton();
        _loading = false;
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // A clean, activated form deactivates; first activation, unsaved edits and a broken live
        // configuration all go to apply.
        if (_state.Activated && !_dirty)
        {
            await DeactivateAsync();
            return;
        }

        await ApplyAsync();
    }

    private async Task ApplyAsync()
    {
        try
        {
            SetBusy(true, "Aplicando configuração com backup...");
            // These checks throw so the catch shows the message and finally clears busy; nothing
            // is written when either fails.
            if (FolderToggle.IsChecked == true && _state.WorkspaceFolders.Count == 0)
                throw new InvalidOperationException("Selecione pelo menos uma pasta ou desative o acesso a pastas.");
            if (DesktopTargetToggle.IsChecked != true && CliTargetToggle.IsChecked != true)
                throw new InvalidOperationException("Escolha Claude Desktop, Claude CLI ou ambos.");

            var configuration = ReadConfiguration();
            await _configuration.ApplyAsync(configuration);
            // Reloaded so Activated and the folder list match what the service actually saved.
            _state = _configuration.LoadState();
            _dirty = false;

            // The test runs after saving, so a failed test still leaves the settings applied and
            // is shown as a failure with an orange dot.
            var test = await _gateway.TestAsync(configuration.BaseUrl, configuration.ApiKey);
            // Inspected again so the indicator and the button label come from the configuration
            // just written, also when restarting the desktop app below throws.
            UpdateConnectionVisual(_configuration.Inspect(), test.Success);
            UpdateApplyButton();
            if (test.Success)
            {
                if (configuration.ClaudeDesktopEnabled)
                {
                    // The note says whether the app was launched directly or through the Windows
                    // protocol handler.
                    var restart = await _windows.RestartClaudeDesktopAsync();
                    var restartNote = restart.LaunchedDirectly
                        ? " Claude Desktop reiniciado diretamente com a nova conexao."
                        : " Claude Desktop reiniciado pelo protocolo do Windows.";
                    ShowStatus(test.Message + restartNote, true);
                }
                else
                {
                    ShowStatus(test.Message + " Abra um novo terminal para usar no CLI.", true);
                }
            }
            else
            {
                ShowStatus("Configuração salva, mas o teste falhou: " + test.Message, false);
            }
        }
        catch (Exception exception)
        {
            ShowStatus(exception.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task DeactivateAsync()
    {
        try
        {
            SetBusy(true, "Restaurando configurações anteriores...");
            // After the restore, the state is reloaded and no gateway test runs, so the indicator
            // falls back to the snapshot alone.
            await _configuration.DeactivateAsync();
            _state = _configuration.LoadState();
            _dirty = false;
            ShowStatus("Conexão desativada. Configurações originais restauradas quando possível.", true);
            UpdateConnectionVisual(_configuration.Inspect());
            UpdateApplyButton();
        }
        catch (Exception exception)
        {
            ShowStatus(exception.Message, false);
        }
        finally { SetBusy(false); }
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            // Tests what is typed in the form, which may differ from what is saved, while the
            // indicator still reflects the live configuration.
            var configuration = ReadConfiguration();
            SetBusy(true, "Consultando modelos do gateway...");
            var result = await _gateway.TestAsync(configuration.BaseUrl, configuration.ApiKey);
            ShowStatus(result.Message, result.Success);
            UpdateConnectionVisual(_configuration.Inspect(), result.Success);
        }
        catch (Exception exception)
        {
            ShowStatus(exception.Message, false);
        }
        finally { SetBusy(false); }
    }

    private async void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Reiniciando o Claude Desktop...");
            var result = await _windows.RestartClaudeDesktopAsync();
            // A count above zero means a running instance was closed first, so the message says
            // restarted instead of opened.
            ShowStatus(
                result.ClosedProcesses > 0
                    ? "Claude Desktop reiniciado."
                    : "Claude Desktop aberto.",
                true);
        }
        catch (Exception exception)
        {
            ShowStatus("Não foi possível abrir o Claude Desktop: " + exception.Message, false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ChooseFolders_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pastas permitidas para o Claude",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // Replaces the whole list with the chosen folders, duplicates removed ignoring case; a
        // cancelled dialog leaves the list as it was.
        _state.WorkspaceFolders = dialog.FolderNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The toggle follows whether any folder was chosen, so choosing folders also turns folder
        // access on.
        FolderToggle.IsChecked = _state.WorkspaceFolders.Count > 0;
        UpdateFolderSubtitle();
        MarkDirty();
    }

    private void RevealButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies the key into the box about to appear under the guard, so switching views never
        // marks the form dirty.
        _revealed = !_revealed;
        _syncingKey = true;
        if (_revealed)
        {
            ApiKeyVisible.Text = ApiKeyPassword.Password;
            ApiKeyVisible.Visibility = Visibility.Visible;
            ApiKeyPassword.Visibility = Visibility.Collapsed;
            RevealButton.Content = "Ocultar";
            ApiKeyVisible.Focus();
            // Puts the caret at the end so typing continues after the existing key.
            ApiKeyVisible.CaretIndex = ApiKeyVisible.Text.Length;
        }
        else
        {
            ApiKeyPassword.Password = ApiKeyVisible.Text;
            ApiKeyVisible.Visibility = Visibility.Collapsed;
            ApiKeyPassword.Visibility = Visibility.Visible;
            RevealButton.Content = "Mostrar";
            ApiKeyPassword.Focus();
        }
        _syncingKey = false;
    }

    private void ApiKeyPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingKey) return;
        // Mirrors into the plain box only while it is the one shown.
        if (_revealed) ApiKeyVisible.Text = ApiKeyPassword.Password;
        MarkDirty();
    }

    private void ApiKeyVisible_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingKey) return;
        // Sets the guard itself so the PasswordChanged raised by this copy returns early and
        // MarkDirty runs once.
        _syncingKey = true;
        ApiKeyPassword.Password = ApiKeyVisible.Text;
        _syncingKey = false;
        MarkDirty();
    }

    private void Option_Changed(object sender, RoutedEventArgs e) => MarkDirty();
    private void OptionText_Changed(object sender, TextChangedEventArgs e) => MarkDirty();
    private void Target_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped while loading because LoadCurrentState calls UpdateTargetAvailability once all
        // toggles are set.
        if (!_loading)
        {
            UpdateTargetAvailability();
        }
        MarkDirty();
    }

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _windows.OpenFolder(_configuration.BackupRoot);
        }
        catch (Exception exception)
        {
            ShowStatus(exception.Message, false);
        }
    }

    private void Dashboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _windows.OpenDashboard();
        }
        catch (Exception exception)
        {
            ShowStatus(exception.Message, false);
        }
    }

    private GatewayConfiguration ReadConfiguration()
    {
        var selectedModel = DefaultModelCombo.SelectedItem as ComboBoxItem;
        // The key is always read from the password box, which the sync handlers keep equal to the
        // plain box. A missing selection or tag falls back to "auto", and the folder list is the
        // same list held in _state.
        return new GatewayConfiguration
        {
            BaseUrl = BaseUrlText.Text,
            ApiKey = ApiKeyPassword.Password,
            DefaultModel = selectedModel?.Tag?.ToString() ?? "auto",
            ClaudeDesktopEnabled = DesktopTargetToggle.IsChecked == true,
            DeveloperModeEnabled = DeveloperToggle.IsChecked == true,
            ClaudeCodeEnabled = CliTargetToggle.IsChecked == true,
            FolderAccessEnabled = FolderToggle.IsChecked == true,
            WorkspaceFolders = _state.WorkspaceFolders
        };
    }

    private static ClaudeDesktopLaunchOptions ToDesktopLaunchOptions(GatewayConfiguration configuration) =>
        new(configuration.BaseUrl, configuration.ApiKey);

    private void SetApiKey(string value)
    {
        // Both boxes are set under the guard so loading a key does not mark the form dirty.
        _syncingKey = true;
        ApiKeyPassword.Password = value;
        ApiKeyVisible.Text = value;
        _syncingKey = false;
    }

    private void SetSelectedModel(string model)
    {
        foreach (var item in DefaultModelCombo.Items.OfType<ComboBoxItem>())
        {
            // Tags are matched ignoring case; with no match the first item is selected, which in
            // the window's markup is "auto".
            if (string.Equals(item.Tag?.ToString(), model, StringComparison.OrdinalIgnoreCase))
            {
                DefaultModelCombo.SelectedItem = item;
                return;
            }
        }
        DefaultModelCombo.SelectedIndex = 0;
    }

    private void UpdateFolderSubtitle()
    {
        // One folder shows its path; three show "3 pastas selecionadas".
        FolderSubtitle.Text = _state.WorkspaceFolders.Count switch
        {
            0 => "Nenhuma pasta selecionada",
            1 => _state.WorkspaceFolders[0],
            _ => $"{_state.WorkspaceFolders.Count} pastas selecionadas"
        };
    }

    private void UpdateConnectionVisual(ConfigurationSnapshot snapshot, bool? gatewayVerified = null)
    {
        var activated = snapshot.Activated;
        _configurationHealthy = activated;
        // Inactive is always grey whatever the test said. Once activated, a passed test is green,
        // a failed test orange and no test gold.
        var color = !activated ? "#B8B4AE" : gatewayVerified switch
        {
            true => "#38A66B",
            false => "#C77A32",
            _ => "#C09A3E"
        };
        ConnectionDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // The target label comes from the saved state, not the current toggles, so unsaved toggle
        // changes do not show here.
        var target = _state.ClaudeDesktopEnabled && _state.ClaudeCodeEnabled
            ? "Desktop + CLI"
            : _state.ClaudeDesktopEnabled
                ? "Claude Desktop"
                : _state.ClaudeCodeEnabled
                    ? "Claude CLI + VS Code"
                    : "Nenhum destino";
        ConnectionTitle.Text = activated ? "Ativado · " + target : "Não configurado";
        ConnectionSubtitle.Text = activated ? "Gateway: " + snapshot.BaseUrl : "Aguardando ativação";
        ConnectionBadge.Text = !activated ? "Inativo" : gatewayVerified switch
        {
            true => "Conectado",
            false => "Não validado",
            _ => "Configurado"
        };
        // The badge turns to the success colour only after a passed test.
        ConnectionBadge.Foreground = gatewayVerified == true ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("MutedBrush");
    }

    private void UpdateTargetAvailability()
    {
        // Developer mode and folder access can be changed only while the desktop target is on.
        var desktopEnabled = DesktopTargetToggle.IsChecked == true;
        DeveloperToggle.IsEnabled = desktopEnabled;
        FolderToggle.IsEnabled = desktopEnabled;
    }

    private void MarkDirty()
    {
        // Ignored while loading, so filling the controls never counts as an edit.
        if (_loading) return;
        _dirty = true;
        UpdateApplyButton();
    }

    private void UpdateApplyButton()
    {
        // Not activated gives "Ativar conexão"; activated and clean gives "Desativar conexão";
        // activated and dirty gives "Salvar alterações" when the live configuration is active,
        // else "Corrigir conexão".
        ApplyButton.Content = _state.Activated
            ? _dirty
                ? _configurationHealthy ? "Salvar alterações" : "Corrigir conexão"
                : "Desativar conexão"
            : "Ativar conexão";
    }

    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        // Disabling these buttons, along with the _busy checks in the handlers, keeps a second
        // long operation from starting mid-run.
        ApplyButton.IsEnabled = !busy;
        TestButton.IsEnabled = !busy;
        RestartButton.IsEnabled = !busy;
        BusyProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // A null message, as when clearing busy, leaves the previous status in place.
        if (!string.IsNullOrWhiteSpace(message)) ShowStatus(message, null);
    }

    private void ShowStatus(string message, bool? success)
    {
        StatusText.Text = message;
        // True is success green, false is warning, and null is the neutral in-progress look used
        // while busy.
        StatusPanel.Background = success == true
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDF6F0"))
            : success == false
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FBEEE9"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0EEE9"));
        StatusText.Foreground = success == true
            ? (Brush)FindResource("SuccessBrush")
            : success == false
                ? (Brush)FindResource("AccentBrush")
                : (Brush)FindResource("MutedBrush");
    }
}
