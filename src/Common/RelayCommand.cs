/*
 * Adapts two delegates to ICommand: Execute calls the action, CanExecute calls the predicate, and
 * a null predicate makes the command always executable.
 */
using System;
using System.Windows.Input;

namespace Galvenex.Bootstrapper.UX.Common
{
    /// <summary>
    /// デリゲートで実行内容と実行可否を与えるコマンド
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object> execute_;
        readonly Predicate<object> canExecute_;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            execute_ = execute;
            canExecute_ = canExecute;
        }

        // 実行可否はWPFの再評価要求に合わせて問い直される
        public event EventHandler CanExecuteChanged
        {
            // Handlers join CommandManager.RequerySuggested, so WPF asks CanExecute again whenever
            // its command manager requeries.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute_ == null || canExecute_(parameter);
        }

        public void Execute(object parameter)
        {
            execute_(parameter);
        }
    }
}
