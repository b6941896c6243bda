/*
 * Shows a PIN-entry dialog whose ten digit buttons V0–V9 are labelled with the digits 0–9 in a
 * shuffled order, and each click appends the clicked button's label to the password box vkInput.
 * Clear, backspace and cancel edit or discard the entry, while OK copies it into PIN and sets
 * isSubmit before closing. Callers read isSubmit and GetPIN after the dialog closes, and PIN stays
 * empty unless OK was pressed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VelveNix.Dialog
{
    /// <summary>
    /// Interaction logic for VirtualKeyboardDialog.xaml
    /// </summary>
    public partial class VirtualKeyboardDialog : Window
    {
        /// <summary>
        /// Becomes true only in the OK handler, so cancelling or closing the window any other way
        /// leaves it false.
        /// </summary>
        public bool isSubmit = false;
        string PIN = string.Empty;

        public VirtualKeyboardDialog(Window wParent)
        {
            InitializeComponent();
            this.Owner = wParent;
            InitKeyboard();
        }

        private void InitKeyboard()
        {
            List<int> lstNumber = GetRandomList();

            SetNumberToButton(V0, lstNumber[0]);
            SetNumberToButton(V1, lstNumber[1]);
            SetNumberToButton(V2, lstNumber[2]);
            SetNumberToButton(V3, lstNumber[3]);
            SetNumberToButton(V4, lstNumber[4]);
            SetNumberToButton(V5, lstNumber[5]);
            SetNumberToButton(V6, lstNumber[6]);
            SetNumberToButton(V7, lstNumber[7]);
            SetNumberToButton(V8, lstNumber[8]);
            SetNumberToButton(V9, lstNumber[9]);
        }

        private void VirtualKey_Click(object sender, RoutedEventArgs e)
        {
            // Appends the shown label rather than the button's name, so after shuffling V3 may
            // enter a different digit.
            vkInput.Password += (sender as Button).Content.ToString();
        }

        private void SetNumberToButton(Button btn, int number)
        {
            btn.Click += VirtualKey_Click;
            btn.Content = number.ToString();
        }

        private List<int> GetRandomList()
        {
            Action<List<int>, int, int> swap = (List<int> list, int i, int j) =>
            {
                int temp = list[i];
                list[i] = list[j];
                list[j] = temp;
            };

            List<int> lstNumber = new List<int>();
            for (int i = 0; i < 10; i++)
            {
                lstNumber.Add(i);
            }
            var random = new Random();
            // Each pass swaps position 0 with a random index from 0 to 9 (upper bound exclusive),
            // so the list stays a permutation of 0–9; for example, index 3 turns [0,1,2,3,…] into
            // [3,1,2,0,…].
            for (int i = 0; i < 10; i++)
            {
                var indexToSwap = random.Next(0, 10);
                swap(lstNumber, 0, indexToSwap);
            }
            return lstNumber;
        }

        public string GetPIN()
        {
            return PIN;
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            vkInput.Password = string.Empty;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            vkInput.Password = string.Empty;
            this.Close();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // On an empty entry backspace does nothing, which avoids Substring with a negative
            // length.
            if (vkInput.Password.Length > 0)
            {
                vkInput.Password = vkInput.Password.Substring(0, vkInput.Password.Length - 1);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            PIN = vkInput.Password;
            isSubmit = true;
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

    }
}
