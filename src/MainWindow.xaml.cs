/*
 * Reads a saved license key from the user's roaming application data folder when the window loads;
 * if one exists it posts that key to the server's check action, otherwise it shows the activation
 * panel. The activate button posts the typed key to the activate action and saves it only when the
 * JSON reply has ok set. Both paths send the key as a multipart form field named license_key and
 * parse the reply case-insensitively into ApiResponse. They report the outcome through SetStatus
 * and ShowActivationPanel, and the panel stays visible after any failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace NorriTor;

public partial class MainWindow : Window
{
    // NORRITOR_API_BASE, when set, is the full address of api.php.
    private static readonly string ApiBase = Environment.GetEnvironmentVariable("NORRITOR_API_BASE") ?? "https://license-server.example/api.php";

    private readonly HttpClient _http = new HttpClient();
    /// <summary>
    /// Resolves to NorriTor\license.txt under the roaming application data folder; SaveKey and
    /// LoadKey both use this one path.
    /// </summary>
    private readonly string _savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorriTor", "license.txt");

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        SetStatus("Проверка...", "Соединение с сервером...");

        var savedKey = LoadKey();
        // A missing file and a whitespace-only file both count as no key, because LoadKey returns
        // an empty string when the file is absent.
        if (!string.IsNullOrWhiteSpace(savedKey))
        {
            LicenseKeyTextBox.Text = savedKey;
            await CheckLicenseAsync(savedKey);
        }
        else
        {
            SetStatus("Ожидание", "Введите ключ");
            ShowActivationPanel(true);
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        string key = LicenseKeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            SetStatus("Ошибка", "Введите ключ");
            return;
        }

        // Disabling the button while the request runs prevents a second, overlapping activation;
        // the finally block re-enables it on every path, including exceptions.
        ActivateButton.IsEnabled = false;
        SetStatus("Проверка...", "Отправка запроса...");

        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(key), "license_key");

            var response = await _http.PostAsync(ApiBase + "?action=activate", form);
            var text = await response.Content.ReadAsStringAsync();
            // Deserialize returns null for a body that is the JSON literal null, and throws on
            // text that is not JSON; that exception lands in the catch and is shown as a network
            // error.
            var json = JsonSerializer.Deserialize<ApiResponse>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (json != null && json.ok)
            {
                SaveKey(key);
                SetStatus("Лицензия активна", string.IsNullOrWhiteSpace(json.message) ? "Нет текста от сервера" : json.message, string.IsNullOrWhiteSpace(json.email) ? "" : "E-mail: " + json.email);
                ShowActivationPanel(false);
            }
            else
            {
                // The shown text prefers message, then error, then a fixed fallback; json may be
                // null here, which is why each access is null-conditional.
                SetStatus("Доступ отключён", json?.message ?? json?.error ?? "Ошибка");
                ShowActivationPanel(true);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка сети", ex.Message);
            ShowActivationPanel(true);
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Unlike activation, this path never rewrites the saved key, and any exception is reported as
    /// offline without its detail.
    /// </summary>
    private async Task CheckLicenseAsync(string key)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(key), "license_key");

            var response = await _http.PostAsync(ApiBase + "?action=check", form);
            var text = await response.Content.ReadAsStringAsync();
            var json = JsonSerializer.Deserialize<ApiResponse>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (json != null && json.ok)
            {
                SetStatus("Лицензия активна", string.IsNullOrWhiteSpace(json.message) ? "Нет текста от сервера" : json.message, string.IsNullOrWhiteSpace(json.email) ? "" : "E-mail: " + json.email);
                ShowActivationPanel(false);
            }
            else
            {
                SetStatus("Доступ отключён", json?.message ?? json?.error ?? "Ошибка");
                ShowActivationPanel(true);
            }
        }
        catch
        {
            SetStatus("Оффлайн режим", "Нет связи с сервером");
            ShowActivationPanel(true);
        }
    }

    private void ShowActivationPanel(bool show)
    {
        ActivationPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetStatus(string status, string message, string email = "")
    {
        StatusText.Text = status;
        MessageText.Text = message;
        EmailText.Text = email;
    }

    private void SaveKey(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_savePath)!);
        File.WriteAllText(_savePath, key);
    }

    private string LoadKey()
    {
        if (!File.Exists(_savePath)) return "";
        // Trimming here matches the trimmed key that ActivateButton_Click saves.
        return File.ReadAllText(_savePath).Trim();
    }

    /// <summary>
    /// Of these properties, only ok, message, error and email are read in this class.
    /// </summary>
    private class ApiResponse
    {
        public bool ok { get; set; }
        public string? message { get; set; }
        public string? error { get; set; }
        public string? status { get; set; }
        public string? email { get; set; }
        public int? next_check_days { get; set; }
    }
}
