/*
 * Shared base that gives view models property-change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClipCanvas.ViewModels;

public class ViewModelBase : ObservableObject;
