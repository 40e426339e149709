using System;
using System.Collections;
using System.Web;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;
using Control = System.Web.UI.Control;

namespace Zalvatro.Controls
{
    /// <summary>
    /// ListBox customizado de múltipla seleção, que recebe via campos ocultos os itens incluídos e removidos client-side
    /// </summary>
    public class xListBox : ListBox, IPostBackDataHandler
    {
        #region Campos internos

        /// <summary>
        /// Nome do hidden field que irá conter os itens incluídos em tempo de execução
        /// </summary>
        protected string HFItemsAdded { get { return ClientID + "_ADDED"; } }
        /// <summary>
        /// Controle de hidden field que irá conter os índices removidos do objeto server-side
        /// </summary>
        protected string HFItemsRemoved { get { return ClientID + "_REMOVED"; } }

        #endregion

        #region IPostBackDataHandler Members

        /// <summary>
        /// ASP.NET calls this only when LoadPostData returned true.
        /// </summary>
        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            OnSelectedIndexChanged(EventArgs.Empty);
        }

        #endregion

        #region Métodos protegidos


        /// <summary>
        /// Método para carregar valores postados pelo controle client-side
        /// </summary>
        /// <param name="postDataKey"></param>
        /// <param name="postCollection"></param>
        /// <returns></returns>
        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            //1. Processar valores do controle ListBox padrão do ASP.NET (upcoming collection)

            //1.1. Obtém todos os valores selecionados no controle
            string[] data = postCollection.GetValues(postDataKey);

            //1.2. Variável de controle
            bool changed = false;

            //1.3. Tratamento para quando nenhum valor foi postado
            if (data == null)
            {
                // When nothing is posted under the list's key, the client deselected every item,
                // because browsers do not post a select element that has no selection.
                if (SelectedIndex != -1)
                {
                    changed = true;
                    ClearSelection();
                }
            }
            else
            {
                //1.4. Processamento de seleção única (ComboBox)
                if (SelectionMode == ListSelectionMode.Single && data != null)
                {
                    // In single-selection mode only the first posted value counts. A value that is
                    // not in Items maps to -1, which clears the selection.
                    int postedIndex = FindByValueInternal(data[0]);
                    if (SelectedIndex != postedIndex)
                    {
                        SelectedIndex = postedIndex;
                        changed = true;
                    }
                }

                int itemCount = data.Length;
                //1.5. Tratamento de seleção múltipla
                ArrayList selectedIndices = SelectedIndicesInternal;
                // Posted values not found in Items map to -1, and SelectInternal ignores those
                // entries.
                ArrayList upcomingIndices = new ArrayList(itemCount); //array que irá conter os novos índices

                for (int i = 0; i < itemCount; i++)
                {
                    //1.6. Para cada índice encontrado no controle de listbox client-side, busca-lo no controle server-side do flag de seleção múltipla
                    upcomingIndices.Add(FindByValueInternal(data[i]));
                }

                //2. Compara as alterações de seleção buscando por qualquer diferença na contagem de itens selecionados ou se os índices são diferentes
                int selectedIndexCount = 0;
                if (selectedIndices != null)
                {
                    selectedIndexCount = selectedIndices.Count;
                }

                // If the number of selected items differs from the number of posted values, the
                // selection has changed.
                if (itemCount == selectedIndexCount)
                {
                    //faz o tratamento de índices para itens que não possuem a seleção em sessão/viewstate
                    for (int j = 0; j < itemCount; j++)
                    {
                        int upcomingIndex = Convert.ToInt32(upcomingIndices[j]);
                        int selectedIndex = Convert.ToInt32(selectedIndices[j]);

                        //2.1. Se os índices de seleção forem diferentes, forçar o controle server-side a manter o
                        //índice atual
                        if (upcomingIndex != selectedIndex)
                        {
                            Items[j].Selected = true;
                            changed = true;
                        }
                    }
                }
                else
                {
                    changed = true;
                }

                // SelectInternal clears the selection before applying the posted indices, so
                // afterwards the selection is exactly what was posted.
                if (changed)
                {
                    SelectInternal(upcomingIndices);
                }
            }


            //3. Buscar conteúdo do Hidden Field e recuperar os itens removidos
            //PASSO 1. REMOVER ITENS, CASO SOLICITADO VIA HIDDENFIELD

            string removedItems = postCollection[HFItemsRemoved];
            // The hidden field is registered on every render, so a normal postback carries it. If
            // it were missing, Split would throw NullReferenceException. When the field is empty,
            // Split yields [""], which the check below treats as nothing removed.
            string[] removedItemArray = removedItems.Split(',');
            if (removedItemArray != null && removedItemArray.Length > 0 && removedItemArray[0] != "")
            {
                for (int i = 0; i < removedItemArray.Length; i++)
                {
                    ListItem li = Items.FindByValue(removedItemArray[i]);
                    Items.Remove(li);
                }
                changed = true;
            }

            //PASSO 2. INCLUIR ITENS, CASO SOLICITADO VIA HIDDENFIELD

            string addedItems = postCollection[HFItemsAdded];

            // Entries have the form "text|value" and are separated by commas. Removals run first,
            // so a value that is removed and added again in the same post ends up present with its
            // new text.
            string[] addedItemArray = addedItems.Split(',');
            if (addedItemArray != null && addedItemArray.Length > 0 && addedItemArray[0] != "")
            {
                int addedIndex = -1;
                //percorrer cada um dos itens contidos na string que contém os itens
                for (int i = 0; i < addedItemArray.Length; i++)
                {

                    string item = addedItemArray[i];
                    // Only the first two parts are used. A comma inside the text splits one entry
                    // into two pieces, and a piece without '|' is prepended to the next piece. For
                    // example, "a,b|2" arrives as ["a", "b|2"] and is rejoined as "a,b|2".
                    string[] items = item.Split('|'); //decompor objeto/valor

                    //trecho sem valor: o texto continha vírgula, junta-lo ao trecho seguinte
                    if (items.Length < 2)
                    {
                        if (i + 1 < addedItemArray.Length)
                        {
                            addedItemArray[i + 1] = item + "," + addedItemArray[i + 1];
                        }
                        continue;
                    }

                    //verificar duplicidades de itens
                    ListItem li = Items.FindByValue(items[1]);

                    // A value that already exists in Items is skipped, so posting the same item
                    // again does not create a duplicate.
                    if (li == null)
                    {
                        string text = items[0];
                        string value = items[1];
                        // New items were not in Items when the posted selection was processed
                        // above, so they mapped to -1 there. Their selection is therefore restored
                        // here from the posted values.
                        ListItem newItem = new ListItem(text, value);
                        //manter a seleção postada do item novo
                        newItem.Selected = data != null && Array.IndexOf(data, value) >= 0;
                        Items.Add(newItem);
                        // This counter starts at -1, and only its "> -1" test is used, as a flag
                        // that at least one item was added.
                        addedIndex++;
                    }
                }

                //indica alteração também quando algum item novo foi incluído
                if (addedIndex > -1)
                {
                    changed = true;
                }
            }

            return changed;
        }


        /// <summary>
        /// Sobrecarga do método que irá criar alguns dos campos utilizados pelos relacionamentos client-side
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (Page != null)
            {
                // Without this registration, LoadPostData would not run when no value is posted
                // for the list, and a full deselection would go unnoticed.
                Page.RegisterRequiresPostBack(this);
            }
            //cria controle do tipo Hidden que serão utilizados no controle de relacionamento client-side
            this.Page.RegisterHiddenField(HFItemsAdded, "");
            // Both hidden fields are rendered empty each time, so additions and removals posted
            // once are not applied again on the next postback.
            this.Page.RegisterHiddenField(HFItemsRemoved, "");
        }


        #endregion

        #region Métodos Internos

        /// <summary>
        /// Método interno que retorna os índices para um ArrayList
        /// </summary>
        internal virtual ArrayList SelectedIndicesInternal
        {
            get
            {
                // Indices are collected in ascending order.
                ArrayList list = new ArrayList();
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Selected)
                    {
                        list.Add(i);
                    }
                }
                return list;
            }
        }


        /// <summary>
        /// Método que localiza um item interno no ListBox
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal int FindByValueInternal(string value)
        {
            // Matching is exact and case-sensitive, and the first match wins.
            int i = 0;
            foreach (ListItem item in Items)
            {
                if (item.Value.Equals(value))
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Método que seleciona os intens internamente
        /// </summary>
        /// <param name="selectedIndices"></param>
        internal void SelectInternal(ArrayList selectedIndices)
        {
            // Clearing first makes the selection exactly the given indices. Entries of -1 or
            // outside the range of Items are ignored.
            ClearSelection();
            for (int i = 0; i < selectedIndices.Count; i++)
            {
                int index = (int)selectedIndices[i];
                if ((index >= 0) && (index < Items.Count))
                {
                    Items[index].Selected = true;
                }
            }
        }

        #endregion
    }
}
