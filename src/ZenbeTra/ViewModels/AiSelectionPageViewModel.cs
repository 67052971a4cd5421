/*
 * Holds one bool for two exclusive choices; IsQwenSelected is its negation, and NextCommand passes
 * the chosen provider name to the callback.
 */
using System.Windows.Input;

namespace ZenbeTra.ViewModels;

public sealed class AiSelectionPageViewModel : ObservableObject
{
    private readonly Action<string> _next;
    private bool _isDeepSeekSelected = true;

    public AiSelectionPageViewModel(Action<string> next)
    {
        _next = next;
        NextCommand = new RelayCommand(() => _next(IsDeepSeekSelected ? "DeepSeek" : "通义千问"));
    }

    public bool IsDeepSeekSelected { get => _isDeepSeekSelected; set { if (SetProperty(ref _isDeepSeekSelected, value) && value) OnPropertyChanged(nameof(IsQwenSelected)); } }
    /// <summary>
    /// Assigning false is ignored; selecting Qwen clears the DeepSeek flag, which the getter then
    /// reflects.
    /// </summary>
    public bool IsQwenSelected { get => !_isDeepSeekSelected; set { if (value) IsDeepSeekSelected = false; } }
    public ICommand NextCommand { get; }
}
