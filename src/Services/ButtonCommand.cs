/*
 * Runs the ICommand held in a Button's Tag with that button's CommandParameter; a non-Button
 * sender, a non-command Tag or a false CanExecute makes it a no-op.
 */
using Avalonia.Controls;
using System.Windows.Input;

namespace SyreLia.Services;

public static class ButtonCommand
{
    public static void Invoke(object? sender)
    {
        if (sender is not Button button)
            return;

        if (button.Tag is not ICommand command)
            return;

        if (!command.CanExecute(button.CommandParameter))
            return;

        command.Execute(button.CommandParameter);
    }
}
