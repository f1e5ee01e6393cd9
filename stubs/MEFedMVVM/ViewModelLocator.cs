// Stand-in for MEFedMVVM's view model locator, written from what InfusionServiceStatusWPF uses.
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Windows;

namespace MEFedMVVM.ViewModelLocator
{
    /// <summary>
    /// Exports a view model to MEF under a name that a view asks the locator for.
    /// </summary>
    public class ExportViewModelAttribute : ExportAttribute
    {
        public ExportViewModelAttribute(string name)
            : base(name, typeof(object))
        {
        }
    }

    /// <summary>
    /// The attached property ViewModel names an exported view model; outside the designer, the
    /// locator gets it from one MEF container over the program and the libraries beside it, and
    /// sets it as the element's DataContext. MEF builds it, imports and creation policy included.
    /// </summary>
    public static class ViewModelLocator
    {
        private static CompositionContainer _container;

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.RegisterAttached(
            "ViewModel", typeof(string), typeof(ViewModelLocator), new PropertyMetadata(null, OnViewModelChanged));

        public static string GetViewModel(DependencyObject element)
        {
            return (string)element.GetValue(ViewModelProperty);
        }

        public static void SetViewModel(DependencyObject element, string value)
        {
            element.SetValue(ViewModelProperty, value);
        }

        private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(d))
                return;

            if (_container == null)
            {
                _container = new CompositionContainer(new AggregateCatalog(
                    new AssemblyCatalog(Assembly.GetEntryAssembly()),
                    new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory)));
            }
            ((FrameworkElement)d).DataContext = _container.GetExportedValue<object>((string)e.NewValue);
        }
    }
}
