using System.Windows;

// The default templates of this assembly's own controls (TokenizedTextBox, TokenItem) are in
// Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
