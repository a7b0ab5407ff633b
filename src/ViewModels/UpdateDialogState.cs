/*
 * Names the four stages an update dialog can be in, including an error state.
 */
namespace SyreLia.ViewModels;

public enum UpdateDialogState { Prompt, Downloading, Installing, Error }
