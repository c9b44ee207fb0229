/*
 * Defines a window whose cancel button closes it, and an application class with no code of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

namespace DocxConverter
{
   /// <summary>
   /// InputForm.xaml の相互作用ロジック
   /// </summary>
   public partial class InputForm : Window
   {
      public InputForm()
      {
         // Builds the window from its markup, so controls exist only after this call.
         InitializeComponent();
      }

      private void BtnCancel_Click(object sender, RoutedEventArgs e)
      {
         Close();
      }
   }

   /// <summary>
   /// App.xaml の相互作用ロジック
   /// </summary>
   public partial class App : Application
   {
   }
}
