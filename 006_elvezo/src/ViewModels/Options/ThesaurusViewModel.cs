/*
 * Wraps one thesaurus entry, made of a root and up to eight synonyms, as notifying properties
 * whose setters write straight into the wrapped model's fields by ref. Selection is mirrored into
 * elvezoOptions' InternalDisableList, keyed by ToString(). Deselecting an entry adds its key and
 * removes the matching search bar pill, and selecting it removes the key. Edits to the root or a
 * synonym go through SetKeyedField, so a deselected entry's stored key follows its new text.
 * Contains and GetEqualRank compare a filter against the same fields.
 */
using elvezo.Models;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Options
{
    public class ThesaurusViewModel
        : ReactiveObject
    {
        
        /// <summary>
        /// The state lives here: every getter reads this model and every setter writes its fields
        /// by ref, so this class keeps no copy of its own.
        /// </summary>
        private  elvezo.Model.Thesaurus _thesaurus;
        public  elvezo.Model.Thesaurus Thesaurus { get { return _thesaurus; } }
        public int Id
        {
            get
            {
                return _thesaurus.Id;
            }
            set
            {
                // Id is not part of the ToString key, so unlike the text fields it needs no
                // rekeying of the disable list.
                this.RaiseAndSetIfChanged(ref _thesaurus.Id, value);

            }
        }

        public bool IsSelected
        {
            get
            {
                return _thesaurus.IsSelected;
            }
            set
            {
                // The flag is stored before the list is touched. SetKeyedField reads IsSelected to
                // decide whether a text edit must move the stored key.
                this.RaiseAndSetIfChanged(ref _thesaurus.IsSelected, value);

                // This block runs on every set, even when the value is unchanged. The Contains
                // checks mean a repeated set adds no duplicate key and removes nothing extra.
                if (value)
                {
                    // The disable list is keyed by ToString(), the root plus its synonyms. If Root
                    // or any synonym is edited while deselected, the setters move the stored entry
                    // to the new text.
                    if (elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(this.ToString()))
                    {
                        elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Remove(this.ToString());
                    }

                }
                else
                {
                    if (!elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(this.ToString()))
                    {
                        elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Add(this.ToString());
                    }

                    // When no search bar instance exists, only the disable list changes. The pill
                    // is found by the same key, for example "big large huge".
                    if (SearchBarViewModel.Instance != null)
                    {
                        SearchBarViewModel.Instance.RemoveThesaurusPill(this.ToString());

                    }


                }
     
               

            }
        }

        /// <summary>
        /// Root and syn1 through syn8 all write through SetKeyedField, because each one is part of
        /// the ToString key.
        /// </summary>
        public string Root
        {
            get
            {
                return _thesaurus.Root;
            }
            set
            {
                SetKeyedField(ref _thesaurus.Root, value);

            }
        }

        public string syn1
        {
            get
            {
                return _thesaurus.syn1;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn1, value);

            }
        }

        public string syn2
        {
            get
            {
                return _thesaurus.syn2;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn2, value);
  
            }
        }
        public string syn3
        {
            get
            {
                return _thesaurus.syn3;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn3, value);

            }
        }
        public string syn4
        {
            get
            {
                return _thesaurus.syn4;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn4, value);

            }
        }
        public string syn5
        {
            get
            {
                return _thesaurus.syn5;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn5, value);

            }
        }
        public string syn6
        {
            get
            {
                return _thesaurus.syn6;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn6, value);

            }
        }

        public string syn7
        {
            get
            {
                return _thesaurus.syn7;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn7, value);

            }
        }

        public string syn8
        {
            get
            {
                return _thesaurus.syn8;
            }
            set
            {
                SetKeyedField(ref _thesaurus.syn8, value);

            }
        }
        public ThesaurusViewModel()
        {
                    
        }

        public ThesaurusViewModel( elvezo.Model.Thesaurus thesaurus)
        {
            _thesaurus = thesaurus;
        }

        /// <summary>
        /// A stored key is moved only if the entry is deselected and its old key is already in the
        /// list. Example: "big large" is stored and syn1 is set to "huge". The key becomes "big
        /// huge", so "big large" is removed and "big huge" is added unless the list already holds
        /// it, in which case nothing is added.
        /// </summary>
        private void SetKeyedField(ref string field, string value, [CallerMemberName] string propertyName = null)
        {
            var list = elvezoOptions.Instance.ThesaurusOption.InternalDisableList;
            // This must be read before RaiseAndSetIfChanged, because that call changes the field
            // and so the key.
            string oldKey = this.ToString();
            bool rekey = !this.IsSelected && list.Contains(oldKey);
            this.RaiseAndSetIfChanged(ref field, value, propertyName);
            string newKey = this.ToString();
            // An unchanged value gives newKey equal to oldKey, and the list is left alone.
            if (rekey && newKey != oldKey)
            {
                list.Remove(oldKey);
                if (!list.Contains(newKey))
                {
                    list.Add(newKey);
                }
            }
        }

        /// <summary>
        /// Does a case-insensitive substring test against the root and then each synonym in turn,
        /// and returns at the first hit. Null or empty fields are skipped. A null filter throws at
        /// ToLower.
        /// </summary>
        public bool Contains(string filter)
        {
            
            string f = filter.ToLower();

            if (!string.IsNullOrEmpty(this.Root))
            {
                if (this.Root.ToLower().Contains(f))
                {
                    return true;
                }

            }
            if (!string.IsNullOrEmpty(this.syn1))
            {
                if (this.syn1.ToLower().Contains(f))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(this.syn2))
            {
                if (this.syn2.ToLower().Contains(f))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(this.syn3))
            {
                if (this.syn3.ToLower().Contains(f))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(this.syn4))
            {
                if (this.syn4.ToLower().Contains(f))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(this.syn5))
            {
                if (this.syn5.ToLower().Contains(f))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(this.syn6))
            {
                if (this.syn6.ToLower().Contains(f))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(this.syn7))
            {
                if (this.syn7.ToLower().Contains(f))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(this.syn8))
            {
                if (this.syn8.ToLower().Contains(f))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Scores an exact match after lowercasing and trimming both sides. The root scores 9, syn1
        /// through syn8 score 8 down to 1, and no match scores 0. Because fields are checked in
        /// that order, the highest applicable rank wins: " Big " against root "big" gives 9. This
        /// is whole-field equality, so "bi" scores 0 here even though Contains accepts it.
        /// </summary>
        public int GetEqualRank(string filter)
        {
            string f = filter.ToLower();

            if (!string.IsNullOrEmpty(this.Root))
            {
                if (this.Root.ToLower().Trim() == f.Trim())
                {
                    return 9;
                }

            }
            if (!string.IsNullOrEmpty(this.syn1))
            {
                if (this.syn1.ToLower().Trim() == f.Trim())
                {
                    return 8;
                }
            }
            if (!string.IsNullOrEmpty(this.syn2))
            {
                if (this.syn2.ToLower().Trim() == f.Trim())
                {
                    return 7;
                }
            }
            if (!string.IsNullOrEmpty(this.syn3))
            {
                if (this.syn3.ToLower().Trim() == f.Trim())
                {
                    return 6;
                }
            }
            if (!string.IsNullOrEmpty(this.syn4))
            {
                if (this.syn4.ToLower().Trim() == f.Trim())
                {
                    return 5;
                }
            }
            if (!string.IsNullOrEmpty(this.syn5))
            {
                if (this.syn5.ToLower().Trim() == f.Trim())
                {
                    return 4;
                }
            }
            if (!string.IsNullOrEmpty(this.syn6))
            {
                if (this.syn6.ToLower().Trim() == f.Trim())
                {
                    return 3;
                }
            }
            if (!string.IsNullOrEmpty(this.syn7))
            {
                if (this.syn7.ToLower().Trim() == f.Trim())
                {
                    return 2;
                }
            }
            if (!string.IsNullOrEmpty(this.syn8))
            {
                if (this.syn8.ToLower().Trim() == f.Trim())
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds the key used by the disable list and by pills: Root, then each non-empty synonym
        /// with a leading space. Empty synonyms leave no gap, so root "big", syn1 "" and syn2
        /// "large" give "big large". A null Root adds nothing, so the result starts with a space
        /// before the first synonym.
        /// </summary>
        public override string ToString()
        {
            string s = this.Root;

            if (!string.IsNullOrEmpty(this.syn1))
            {
                s += " " + this.syn1;
            }
            if (!string.IsNullOrEmpty(this.syn2))
            {
                s += " " + this.syn2;
            }
            if (!string.IsNullOrEmpty(this.syn3))
            {
                s += " " + this.syn3;
            }
            if (!string.IsNullOrEmpty(this.syn4))
            {
                s += " " + this.syn4;
            }
            if (!string.IsNullOrEmpty(this.syn5))
            {
                s += " " + this.syn5;
            }
            if (!string.IsNullOrEmpty(this.syn6))
            {
                s += " " + this.syn6;
            }
            if (!string.IsNullOrEmpty(this.syn7))
            {
                s += " " + this.syn7;
            }
            if (!string.IsNullOrEmpty(this.syn8))
            {
                s += " " + this.syn8;
            }
            return s;
        }
    }
}
