using System.Windows;
using System.Windows.Controls;
using BrareTec.Staff;
using BrareTec.Ui;
using Garvora.Scan;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.UI.Theme;
namespace BrareTec.Screens.Staff;

/// <summary>
/// Диалог-лист сотрудников: встроенная основная кнопка шаблона скрыта,
/// вместо неё — переданная кнопка действия, единственная кнопка по умолчанию.
/// </summary>
internal sealed class StaffSheetDialog : GarvoraDialog
{
    /// <summary>Кнопка действия, собранная вызывающим: подпись, тег и
    /// обработчик задаёт он; без неё — только вторичная кнопка.</summary>
    public LoadingButton? Action { get; init; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Primary") is not Button primary
            || primary.Parent is not Panel panel)
            return;
        // Встроенная основная кнопка шаблона не используется
        primary.IsDefault = false;
        primary.IsEnabled = false;
        primary.Visibility = Visibility.Collapsed;
        if (Action is null)
            return;
        Action.MinWidth = 104;
        Action.HorizontalAlignment = HorizontalAlignment.Left;
        // Enter — только на кнопку действия
        Action.IsDefault = true;
        panel.Children.Remove(Action);
        panel.Children.Add(Action);
    }
}
