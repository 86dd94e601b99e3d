/*
 * Runs the basic-details part of a contact editor: it fills pickers and lists from the local
 * databases, builds phone and address rows at run time, validates the form, and writes the contact
 * with its phones, addresses and search terms back to storage. SetupPage needs its fixed order:
 * LoadCodelists fills the lists the row builders read, and SetupContactData sets ViewModel.Contact
 * before the search-term setup reads its LocalId. Each dynamic row is kept in a dictionary that
 * maps its layout to the stored record it came from, or to null for a new row. Save runs only when
 * Validate passes, then compares those rows against the lists loaded at setup.
 */
using Plugin.SimpleLogger;
using ContactsPhone.Behaviors;
using ContactsPhone.Resources;
using ContactsPhone.ViewModel;
using Syncfusion.SfAutoComplete.XForms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ContactsPhone {
    using ContactsPhone.Controls;
    using DAL.Tables;
    using Xamarin.Forms;

    public partial class ContactEditorPage_Basics : ContentPage {
        /// <summary>
        /// Keys are the outer vertical stack of each address block, which holds the street,
        /// city/zip and type/state rows. The value is the address the block was loaded from, or
        /// null for a block added blank. Save reads the value to carry ServerId and LocalId over.
        /// The remove handler drops the entry so the block is no longer validated or saved.
        /// </summary>
        private Dictionary<StackLayout, ContactFull_Address> addressesContainers;
        /// <summary>
        /// Same scheme for phones, except that the key is the horizontal row itself, which holds
        /// the number entry, the type picker and the delete image.
        /// </summary>
        private Dictionary<StackLayout, ContactFull_Phone> phonesContainers;

        /// <summary>
        /// Codelist lists filled by LoadCodelists; their Title values become picker items placed
        /// after the leading prompt item.
        /// </summary>
        private List<Codelist> phoneTypes;
        private List<Codelist> addressTypes;
        private List<Codelist> states;
        /// <summary>
        /// Kept so SetupContactData can turn the contact's AccountLocalId into a name, and Save can
        /// turn the typed name back into IDs.
        /// </summary>
        private List<AccountFull> accounts;
        /// <summary>
        /// Filled lazily by PopulateAllUsersIfNeeded, and only when owners are resolved or edited.
        /// </summary>
        private List<User> allUsers;

        /// <summary>
        /// Null whenever the BindingContext is not a ContactEditorViewModel. Nearly every method
        /// dereferences it, so the binding context has to be set before SetupPage runs.
        /// </summary>
        private ContactEditorViewModel ViewModel {
            get { return BindingContext as ContactEditorViewModel; }
        }

        /// <summary>
        /// Only Android and iOS get explicit sizes for the account autocomplete; on any other
        /// platform the control keeps its defaults.
        /// </summary>
        private void SetupControls() {
            if (Device.OS == TargetPlatform.Android) {
                pckAccounts.TextSize = 18;
                pckAccounts.DropDownTextSize = 10;
                pckAccounts.DropDownItemHeight = 10;
            } else if (Device.OS == TargetPlatform.iOS) {
                pckAccounts.TextSize = 24;
                pckAccounts.DropDownTextSize = 18;
                pckAccounts.DropDownItemHeight = 26;
            }
        }

        public ContactEditorPage_Basics() {
            InitializeComponent();
            // Both dictionaries are created here so the row builders can add to them during
            // SetupPage.
            phonesContainers = new Dictionary<StackLayout, ContactFull_Phone>();
            addressesContainers = new Dictionary<StackLayout, ContactFull_Address>();
        }

        /// <summary>
        /// A null contact sets up a new empty ContactFull, with one blank phone row and one blank
        /// address row.
        /// </summary>
        public void SetupPage(ContactFull theContact = null) {
            SetupControls();
            LoadCodelists();
            SetupContactData(theContact);
            SetupContactData_SearchTerms(theContact);
            Validate();
            // Validate runs once so the indicator images reflect the loaded data. The subscription
            // then reruns it whenever any sender publishes "SearchTermSelectionChanged".
            MessagingCenter.Subscribe<object>(this, "SearchTermSelectionChanged", new Action<object>((obj) => {
                Validate();
            }));
        }

        private void PopulateAllUsersIfNeeded() {
            // The user list is fetched once and reused for as long as the page lives.
            if(allUsers == null) {
                allUsers = App.GeneralDatabase.GetUsers();
            }
        }

        private void SetupContactData_SearchTerms(ContactFull contact) {
            // Every codelist term of each category becomes a checkable item; the contact's stored
            // terms only decide which items start selected.
            var allRegions = App.GeneralDatabase.GetCodelistByNameAndCategory("SearchTerms", "Region");
            var allReferrals = App.GeneralDatabase.GetCodelistByNameAndCategory("SearchTerms", "Referral Type");
            var allMailings = App.GeneralDatabase.GetCodelistByNameAndCategory("SearchTerms", "Mailing");
            List<ContactFull_SearchTerm> terms = null;
            List<ContactFull_SearchTerm> referrals = null;
            List<ContactFull_SearchTerm> allMailingTerms = null;
            // For a new contact the three stored-term lists stay null, and the null checks below
            // treat that as nothing selected.
            if (contact != null) {
                terms = App.ContactsDatabase.GetContactFullSearchTermsByParentAndCategory(contact.LocalId, "Region", true);
                // These two lookups read ViewModel.Contact, which SetupContactData has already set
                // to this same contact.
                referrals = App.ContactsDatabase.GetContactFullSearchTermsByParentAndCategory(ViewModel.Contact.LocalId, "Referral Type", true);
                allMailingTerms = App.ContactsDatabase.GetContactFullSearchTermsByParentAndCategory(ViewModel.Contact.LocalId, "Mailing", true);
            }
            
            List<ContactEditorSearchTerm> regions = new List<ContactEditorSearchTerm>();
            foreach(var region in allRegions) {
                // An item is selected when the contact has a stored term with the same ServerId.
                // For example, regions with ServerIds 3, 5 and 7 and a contact holding only term 5
                // give three items with only the second selected.
                regions.Add(new ContactEditorSearchTerm() { ServerId = region.ServerId, TermName = region.Title, IsSelected = terms != null && terms.Where(ar => ar.ServerId == region.ServerId).Any() });
            }
            ViewModel.Regions = regions;
            List<ContactEditorSearchTerm> theReferrals = new List<ContactEditorSearchTerm>();
            foreach (var referral in allReferrals) {
                theReferrals.Add(new ContactEditorSearchTerm() { ServerId = referral.ServerId, TermName = referral.Title, IsSelected = referrals != null && referrals.Where(ar => ar.ServerId == referral.ServerId).Any() });
            }
            ViewModel.Referrals = theReferrals;
            List<ContactEditorSearchTerm> mailings = new List<ContactEditorSearchTerm>();
            foreach (var mailing in allMailings) {
                mailings.Add(new ContactEditorSearchTerm() { ServerId = mailing.ServerId, TermName = mailing.Title, IsSelected = allMailingTerms != null && allMailingTerms.Where(ar => ar.ServerId == mailing.ServerId).Any() });
            }
            ViewModel.Mailings = mailings;
        }

        private void SetupContactData(ContactFull theContact) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "SetupContactData"));

            try {
                // Query all the data we need - first, all the addresses
                if (theContact != null) {
                    ViewModel.Contact = theContact;
                    // The addresses and phones loaded here stay in the view model as the baseline
                    // that Save later compares against to find rows the user removed.
                    ViewModel.ContactAddresses = App.ContactsDatabase.GetContactFullAddressesByParent(ViewModel.Contact.LocalId, true);
                    ViewModel.ContactPhones = App.ContactsDatabase.GetContactFullPhonesByParent(ViewModel.Contact.LocalId, true);
                    // now the account name
                    string accName = "";
                    // This reads the accounts list that LoadCodelists filled. When no account has
                    // this LocalId, FirstOrDefault yields null and the picker text below is left
                    // untouched.
                    if(theContact.AccountLocalId != null && theContact.AccountLocalId > 0) {
                        accName = accounts.Where(acc => acc.LocalId == theContact.AccountLocalId).Select(acc => acc.Name).FirstOrDefault();
                    }

                    if(!string.IsNullOrEmpty(accName)) {
                        pckAccounts.Text = accName;
                    }

                    string owners = "";
                    if(!string.IsNullOrEmpty(theContact.OwnersIds)) {
                        // Owners is shown as a comma-joined list of names; GetOnwersIdsByName
                        // later splits it on commas to rebuild the IDs.
                        owners = string.Join(",", App.GeneralDatabase.GetUserNamesByServerIds(theContact.OwnersIds));
                    }
                    ViewModel.Owners = owners;
                } else {
                    ViewModel.Contact = new ContactFull();
                }
                //Create an addresses UI block
                if (ViewModel.ContactAddresses == null) {
                    ViewModel.ContactAddresses = new List<ContactFull_Address>();
                }
                foreach (var addr in ViewModel.ContactAddresses) {
                    AddAddressControlSet(addr);
                }
                // An empty list still gets one blank block so the user has a place to start;
                // ValidateAddressFromContainer accepts a block left fully blank.
                if (ViewModel.ContactAddresses.Count == 0) {
                    AddAddressControlSet(null);
                }
                
                // Create a phones UI block
                if(ViewModel.ContactPhones == null) {
                    ViewModel.ContactPhones = new List<ContactFull_Phone>();
                }
                foreach (var phone in ViewModel.ContactPhones) {
                    AddPhoneControlSet(phone);
                }
                // Same rule for phones: one blank row when none are stored.
                // ValidatePhoneFromContainer accepts it while blank, and Save skips it.
                if (ViewModel.ContactPhones.Count == 0) {
                    AddPhoneControlSet(null);
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "SetupContactData"));
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "SetupContactData"), ex);
            }
        }

        private void LoadCodelists() {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "LoadCodelists"));
            try {
                // account picker
                accounts = App.ContactsDatabase.GetAccountsFull().Select(a => a).ToList<AccountFull>();
                // The autocomplete offers only account names, and Save maps the chosen text back
                // to an account by name. If this block throws partway, the codelist fields below
                // stay null, and the row builders' loops over them then fail inside their own try
                // blocks.
                pckAccounts.AutoCompleteSource = accounts.Select(a => a.Name).ToList<string>();

                // phone types 
                phoneTypes = App.GeneralDatabase.GetCodelistByName("Phone");
                // address types
                addressTypes = App.GeneralDatabase.GetCodelistByName("Address");
                //states
                states = App.GeneralDatabase.GetCodelistByName("State");
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "LoadCodelists"));
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "LoadCodelists"), ex);
            }
        }

        /// <summary>
        /// Builds one row of number entry, type picker and delete image. The phone argument is the
        /// stored record the row shows, or null for a blank row.
        /// </summary>
        private void AddPhoneControlSet(ContactFull_Phone phone) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "AddPhoneControlSet"));
            try {
                var txtPhone = new Entry() {
                    Placeholder = Strings.PhoneNumber,
                    Text = phone != null ? phone.PhoneNumber : "",
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Keyboard = Keyboard.Telephone
                };
                txtPhone.Behaviors.Add(new MandatoryEntryBehavior());
                txtPhone.TextChanged += GenericEntry_TextChanged;

                var pckType = new Picker() {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                };
                // Index 0 is always the prompt item, so codelist titles sit at indexes 1..n, and
                // SelectedIndex 0 means no type has been chosen.
                pckType.Items.Add(Strings.SelectPhoneType);
                foreach (var type in phoneTypes) {
                    pckType.Items.Add(type.Title);
                }
                pckType.SelectedIndex = 0;
                if (phone != null) {
                    // Stored types are matched by exact title text. With phone types Home and
                    // Work, Items is [prompt, Home, Work], so PhoneType "Work" gives index 2; a
                    // type not in the list leaves the prompt selected.
                    var idx = pckType.Items.IndexOf(phone.PhoneType);
                    if(idx > -1) {
                        pckType.SelectedIndex = idx;
                    }
                }
                pckType.Behaviors.Add(new MandatoryPickerWithSelectOptionBehavior());

                var imgDelete = new Image() {
                    Source = "minus.png",
                    HorizontalOptions = LayoutOptions.End
                };
                var tapRemoveImg = new TapGestureRecognizer();
                tapRemoveImg.Tapped += RemovePhoneImgClicked_Tapped;
                imgDelete.GestureRecognizers.Add(tapRemoveImg);

                // The handler is attached only after the initial index is set, so building the row
                // does not itself trigger Validate.
                pckType.SelectedIndexChanged += GenericPicker_SelectedIndexChanged;

                var stack = new StackLayout() {
                    Orientation = StackOrientation.Horizontal
                };
                stack.Children.Add(txtPhone);
                stack.Children.Add(pckType);
                stack.Children.Add(imgDelete);
                // Inserting at Count - 1 keeps whatever child is last in the panel at the end,
                // below all the phone rows.
                pnlPhones.Children.Insert(pnlPhones.Children.Count - 1, stack);

                // The row layout is the key that validation, Save and the remove handler later use
                // to find this phone.
                phonesContainers.Add(stack, phone);
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "AddPhoneControlSet"));
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "AddPhoneControlSet"), ex);
            }
        }       

        /// <summary>
        /// Attached to every dynamic picker, and the handler below to every dynamic entry, so any
        /// edit refreshes all indicators.
        /// </summary>
        private void GenericPicker_SelectedIndexChanged(object sender, EventArgs e) {
            Validate();
        }

        private void GenericEntry_TextChanged(object sender, TextChangedEventArgs e) {
            Validate();
        }

        /// <summary>
        /// Builds one address block of three rows. The ClassId values set here are exactly what
        /// ValidateAddressFromContainer and GetAddressFromContainer search for, so renaming any of
        /// them breaks both lookups.
        /// </summary>
        public void AddAddressControlSet(ContactFull_Address address) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "AddAddressControlSet"));
            try {
                var stackTypeAndState = new StackLayout() {
                    Orientation = StackOrientation.Horizontal,
                    ClassId = "typeandstate"
                };
                var pckType = new Picker() {
                    HorizontalOptions = LayoutOptions.Start,
                    ClassId = "type"
                };
                pckType.Items.Add(Strings.SelectAddressType);
                foreach (var type in addressTypes) {
                    pckType.Items.Add(type.Title);
                }
                pckType.SelectedIndex = 0;
                pckType.Behaviors.Add(new MandatoryPickerWithSelectOptionBehavior());
                // Here the handler is attached before the stored type is applied below. Restoring
                // a saved type therefore raises SelectedIndexChanged and runs Validate before this
                // block is registered in addressesContainers.
                pckType.SelectedIndexChanged += GenericPicker_SelectedIndexChanged;

                var pckState = new Picker() {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ClassId = "state"
                };
                pckState.Items.Add(Strings.SelectState);
                foreach(var state in states) {
                    pckState.Items.Add(state.Title);
                }
                pckState.SelectedIndex = 0;
                pckState.Behaviors.Add(new MandatoryPickerWithSelectOptionBehavior());
                pckState.SelectedIndexChanged += GenericPicker_SelectedIndexChanged;

                if(address != null) {
                    // Same exact-title matching as for phone types. A stored type or state that is
                    // not among the codelist titles leaves the prompt at index 0.
                    var idx = pckType.Items.IndexOf(address.AddressType);
                    if(idx > -1) {
                        pckType.SelectedIndex = idx;
                    }
                    idx = pckState.Items.IndexOf(address.State);
                    if (idx > -1) {
                        pckState.SelectedIndex = idx;
                    }
                }

                stackTypeAndState.Children.Add(pckType);
                stackTypeAndState.Children.Add(pckState);

                var stackStreet = new StackLayout() {
                    Orientation = StackOrientation.Horizontal,
                    ClassId = "street"
                };

                string street = (address == null) ? "" : address.Street;
                var txtStreet = new Entry() {
                    Placeholder = Strings.Street,
                    Text = !string.IsNullOrEmpty(street) ? street : "",
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                txtStreet.TextChanged += GenericEntry_TextChanged;

                var imgDelete = new Image() {
                    Source = "minus.png",
                    HorizontalOptions = LayoutOptions.End
                };
                var tapRemoveImg = new TapGestureRecognizer();
                tapRemoveImg.Tapped += RemoveAddressImgClicked_Tapped;
                imgDelete.GestureRecognizers.Add(tapRemoveImg);

                stackStreet.Children.Add(txtStreet);
                stackStreet.Children.Add(imgDelete);

                string city = (address == null) ? "" : address.City;
                string zip = (address == null) ? "" : address.ZipCode;
                var txtCity = new Entry() {
                    Placeholder = Strings.City,
                    Text = !string.IsNullOrEmpty(city) ? city : "",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ClassId = "city"
                };
                // Only the city carries a mandatory behavior; the street and zip entries have
                // none.
                txtCity.Behaviors.Add(new MandatoryEntryBehavior());
                txtCity.TextChanged += GenericEntry_TextChanged;
                var txtZip = new Entry() {
                    Placeholder = Strings.Zip,
                    Text = !string.IsNullOrEmpty(zip) ? zip : "",
                    HorizontalOptions = LayoutOptions.End,
                    ClassId = "zip",
                    Keyboard = Keyboard.Numeric
                };
                txtZip.TextChanged += GenericEntry_TextChanged;


                var stackCityAndZip = new StackLayout() {
                    Orientation = StackOrientation.Horizontal,
                    ClassId = "cityandzip"
                };
                stackCityAndZip.Children.Add(txtCity);
                stackCityAndZip.Children.Add(txtZip);
                // The top margin sets each address block apart from the one above it.
                var stack = new StackLayout() {
                    Margin = new Thickness(0, 14, 0, 0)
                };
                stack.Children.Add(stackStreet);
                stack.Children.Add(stackCityAndZip);
                stack.Children.Add(stackTypeAndState);

                // Same insert-before-last rule as in the phone panel.
                pnlAddresses.Children.Insert(pnlAddresses.Children.Count - 1, stack);
                // The key is this outer stack, not one of its rows, which is why the remove
                // handler climbs two parents up from the image.
                addressesContainers.Add(stack, address);

                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "AddAddressControlSet"));
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "AddAddressControlSet"), ex);
            }
        }

        private void RemoveAddressImgClicked_Tapped(object sender, EventArgs e) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "RemoveAddressImgClicked_Tapped"));
            try {
                if (sender != null && sender is Image) {
                    var img = (sender as Image);
                    var controlContainer = img.Parent as StackLayout;
                    // The image sits in the street row, whose parent is the whole block. That
                    // block is both the dictionary key and the child of pnlAddresses.
                    var mainContainer = controlContainer.Parent as StackLayout;
                    ContactFull_Address c = null;
                    // Removing the block only from the dictionary and the panel leaves the stored
                    // address in ViewModel.ContactAddresses. Save then finds it missing from the
                    // screen and deletes or deactivates it.
                    if (addressesContainers.TryGetValue(mainContainer, out c)) {
                        addressesContainers.Remove(mainContainer);
                    }

                    pnlAddresses.Children.Remove(mainContainer);
                }
                // Validate runs even when the sender was not an Image.
                Validate();
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "RemoveAddressImgClicked_Tapped"));
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "RemoveAddressImgClicked_Tapped"), ex);
            }
        }

        private void RemovePhoneImgClicked_Tapped(object sender, EventArgs e) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "RemovePhoneImgClicked_Tapped"));
            try {
                if (sender != null && sender is Image) {
                    var img = (sender as Image);
                    // For phones the image's direct parent is the row, which is already the
                    // dictionary key.
                    var controlContainer = img.Parent as StackLayout;
                    ContactFull_Phone c = null;
                    if (phonesContainers.TryGetValue(controlContainer, out c)) {
                        phonesContainers.Remove(controlContainer);
                    }

                    pnlPhones.Children.Remove(controlContainer);
                }
                Validate();
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "RemovePhoneImgClicked_Tapped"));
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "RemovePhoneImgClicked_Tapped"), ex);
            }
        }

        /// <summary>
        /// Each add button builds a blank row and revalidates, so the indicators take the new row
        /// into account.
        /// </summary>
        private void PhoneAddClicked(object sender, EventArgs e) {
            AddPhoneControlSet(null);
            Validate();
        }

        private void AddressAddClicked(object sender, EventArgs e) {
            AddAddressControlSet(null);
            Validate();
        }

        /// <summary>
        /// Reads a row back into a fresh ContactFull_Phone that has no IDs or flags; Save copies
        /// those over from the tracked record. Returns null for a null container or when any lookup
        /// fails.
        /// </summary>
        private ContactFull_Phone GetPhoneFromContainer(StackLayout cont) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "GetPhoneFromContainer"));
            try {
                if (cont == null)
                    return null;
                ContactFull_Phone r = new ContactFull_Phone();
                // phone 
                var phone = cont.Children.First(x => x is Entry) as Entry;
                r.PhoneNumber = phone.Text;

                // type 
                var type = cont.Children.First(x => x is Picker) as Picker;
                // Takes the picker's current item text, whatever index is selected.
                r.PhoneType = type.Items[type.SelectedIndex];
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "GetPhoneFromContainer"));
                return r;
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "GetPhoneFromContainer"), ex);
                return null;
            }
        }

        /// <summary>
        /// A row is valid when it is fully blank, or when both its entry behavior and its picker
        /// behavior pass.
        /// </summary>
        private bool ValidatePhoneFromContainer(StackLayout cont) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "ValidatePhoneFromContainer"));
            try {
                // phone 
                var phone = cont.Children.First(x => x is Entry) as Entry;

                // type 
                var type = cont.Children.First(x => x is Picker) as Picker;

                // treat the case when they are both empty - means the user deleted one phone from multiple phones - if only one phone, then it should have at least the number entered

                if (string.IsNullOrEmpty(phone.Text) && type.SelectedIndex == 0) {
                    // A blank number with the prompt still selected counts as valid, so a blank
                    // row left on screen does not block saving. Save later skips it because its
                    // number is empty.
                    return true; // we're good.
                }
                // Behaviors are found by type. First throws if none matches, and the catch then
                // reports the row as invalid.
                var entryValidator = phone.Behaviors.First(x => x is MandatoryEntryBehavior) as MandatoryEntryBehavior;
                var pickerValidator = type.Behaviors.First(x => x is MandatoryPickerBehavior) as MandatoryPickerBehavior;

                // Both validators run before their results are combined, so each control's
                // behavior is evaluated every time.
                bool OverallValidation = entryValidator.Validate(phone);
                bool TypeValidation = pickerValidator.Validate(type);
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "ValidatePhoneFromContainer"));
                return OverallValidation && TypeValidation;
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "ValidatePhoneFromContainer"), ex);
                return false;
            }
        }

        /// <summary>
        /// Every control is looked up by ClassId. A missing one makes First throw, and the block is
        /// then reported as invalid.
        /// </summary>
        private bool ValidateAddressFromContainer(StackLayout cont) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "ValidateAddressFromContainer"));
            try {
                var stackCityAndZip = cont.Children.First(x => x is StackLayout && x.ClassId == "cityandzip") as StackLayout;
                var city = stackCityAndZip.Children.First(x => x is Entry && x.ClassId == "city") as Entry;
                var zip = stackCityAndZip.Children.First(x => x is Entry && x.ClassId == "zip") as Entry;

                var stackTypeState = cont.Children.First(x => x is StackLayout && x.ClassId == "typeandstate") as StackLayout;
                var typePicker = stackTypeState.Children.First(x => x is Picker && x.ClassId == "type") as Picker;
                var statePicker = stackTypeState.Children.First(x => x is Picker && x.ClassId == "state") as Picker;

                var stackStreet = cont.Children.First(x => x.ClassId == "street") as StackLayout;
                var street = stackStreet.Children.First(x => x is Entry) as Entry;

                // special case: this is the empty address that we need to allow to save in case the user removed his previously added þone address. 
                // this is when we have blank street, blank city, zip, and both type and state selected on "select address type" and "select state"
                if (string.IsNullOrEmpty(city.Text) && typePicker.SelectedIndex == 0 && statePicker.SelectedIndex == 0 && string.IsNullOrEmpty(street.Text) && string.IsNullOrEmpty(zip.Text)) {
                    // A block with street, city and zip all empty and both pickers on the prompt
                    // is accepted. This matches Save, which skips any block whose city is empty.
                    return true; // we're good.
                }

                // Only the city and the address type decide validity; the state picker and the
                // street take no part.
                var cityValidation = (city.Behaviors.First(x => x is MandatoryEntryBehavior) as MandatoryEntryBehavior).Validate(city);
                var typeValidation = (typePicker.Behaviors.First(x => x is MandatoryPickerWithSelectOptionBehavior) as MandatoryPickerWithSelectOptionBehavior).Validate(typePicker);
                // zip is optional, not mandatory
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "ValidateAddressFromContainer"));
                return cityValidation && typeValidation;
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "ValidateAddressFromContainer"), ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds an address from a block. A picker left at index 0, the prompt, maps to an empty
        /// string rather than the prompt text. Returns null for null input or when any lookup
        /// fails.
        /// </summary>
        private ContactFull_Address GetAddressFromContainer(StackLayout cont) {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "GetAddressFromContainer"));
            try {
                if (cont == null)
                    return null;
                ContactFull_Address r = new ContactFull_Address();

                var stackStreet = cont.Children.First(x => x is StackLayout && x.ClassId == "street") as StackLayout;
                r.Street = (stackStreet.Children.First(x => x is Entry) as Entry).Text;

                var stackCityAndZip = cont.Children.First(x => x is StackLayout && x.ClassId == "cityandzip") as StackLayout;
                r.City = (stackCityAndZip.Children.First(x => x is Entry && x.ClassId == "city") as Entry).Text;
                r.ZipCode = (stackCityAndZip.Children.First(x => x is Entry && x.ClassId == "zip") as Entry).Text;

                var stackTypeState = cont.Children.First(x => x is StackLayout && x.ClassId == "typeandstate") as StackLayout;
                var pickerType = stackTypeState.Children.First(x => x is Picker && x.ClassId == "type") as Picker;
                if (pickerType.SelectedIndex > 0) {
                    r.AddressType = pickerType.Items[pickerType.SelectedIndex];
                } else {
                    r.AddressType = "";
                }
                var pickerState = stackTypeState.Children.First(x => x is Picker && x.ClassId == "state") as Picker;
                if (pickerState.SelectedIndex > 0) {
                    r.State = pickerState.Items[pickerState.SelectedIndex];
                } else {
                    r.State = "";
                }
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "GetAddressFromContainer"));
                return r;
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "GetAddressFromContainer"), ex);
                return null;
            }
        }

        /// <summary>
        /// Turns the comma-separated Owners names back into a comma-separated list of user
        /// ServerIds, matching each trimmed name against UserName. Names with no matching user are
        /// dropped. For example, "Ann, Bob, Zed", with Ann=12, Bob=34 and no user Zed, gives
        /// "12,34".
        /// </summary>
        private string GetOnwersIdsByName() {
            PopulateAllUsersIfNeeded();
            string r = "";
            // Owners must be non-null here, because Split is called on it directly.
            var names = ViewModel.Owners.Split(',');
            foreach(var username in names) {
                var user = allUsers.Where(au => au.UserName == username.Trim()).FirstOrDefault();
                if(user != null) {
                    // A comma is added only between IDs that were found, so the result has no
                    // leading or trailing separator.
                    if(r != "") {
                        r += ",";
                    }
                    r += user.ServerId.ToString();
                }
            }
            return r;
        }

        #region Public methods

        /// <summary>
        /// Runs every check, sets each section's indicator in the view model to "success.png" or
        /// "error.png", and returns true only when all checks pass. Any exception, such as Regions
        /// not yet set, makes it return false, which also stops Save.
        /// </summary>
        public bool Validate() {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "Validate"));
            try {
                // validate all the field in the page
                var FirstNameValidation = firstnameValidator.Validate(txtFirstName);
                var LastNameValidation = lastnameValidator.Validate(txtLastName);
                var EmailValidation = emailValidator.Validate(txtEmail);
                var SalutationValidation = salutationValidator.Validate(txtSalutation);

                var phonesValidation = true;
                // For bool, &= does not short-circuit, so every row is validated even after an
                // earlier one has failed.
                foreach (var aPh in phonesContainers) {
                    phonesValidation &= ValidatePhoneFromContainer(aPh.Key);
                }
                ViewModel.PhonesValidatorImage = phonesValidation ? "success.png" : "error.png";

                var addressesValidation = true;
                foreach (var aPh in addressesContainers) {
                    addressesValidation &= ValidateAddressFromContainer(aPh.Key);
                }
                ViewModel.AddressesValidatorImage = addressesValidation ? "success.png" : "error.png";

                // At least one owner name is required; a value of only whitespace fails.
                bool ownersValidation = !string.IsNullOrWhiteSpace(ViewModel.Owners);        
                ViewModel.OwnersValidatorImage = ownersValidation ? "success.png" : "error.png";

                // At least one region and at least one referral type must be selected. Mailings
                // take no part in the result.
                var regionValidation = ViewModel.Regions.Any(r => r.IsSelected); // account not needed anymore, because it is optional 
                ViewModel.RegionsValidatorImage = regionValidation ? "success.png" : "error.png";

                var referralsValidation = ViewModel.Referrals.Any(r => r.IsSelected);
                ViewModel.ReferralsValidatorImage = referralsValidation ? "success.png" : "error.png";
                CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "Validate"));
                return phonesValidation && addressesValidation && FirstNameValidation && LastNameValidation && EmailValidation && SalutationValidation 
                    && ownersValidation && regionValidation && referralsValidation;
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error(string.Format(Strings.MethodException, "Validate"), ex);
                return false;
            }
        }

        /// <summary>
        /// Writes the contact first so its LocalId can serve as ParentId for the phones, addresses
        /// and search terms. Nothing is written when Validate fails.
        /// </summary>
        public void Save() {
            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodEntered, "Save"));
            if (!Validate())
                return;
            // save the contact information itself.
            string selectedAccount = pckAccounts.Text;
            // Empty account text clears both account IDs.
            if (string.IsNullOrEmpty(selectedAccount)) {
                ViewModel.Contact.AccountLocalId = null;
                ViewModel.Contact.AccountServerId = null;
            } else {
                // Account names are matched case-insensitively in the current culture, so typing
                // "north office" selects an account named "North Office". Text that matches no
                // account leaves the contact's previous account IDs unchanged.
                var account = accounts.Where(acc => string.Compare(acc.Name, selectedAccount, StringComparison.CurrentCultureIgnoreCase) == 0).FirstOrDefault();
                if (account != null) {
                    ViewModel.Contact.AccountLocalId = account.LocalId;
                    ViewModel.Contact.AccountServerId = account.ServerId;
                }
            }
            // Both flags are set to 1 on every save, for new and existing contacts alike.
            ViewModel.Contact.IsActive = 1;
            ViewModel.Contact.IsDirty = 1;
            App.ContactsDatabase.SaveContactFull(ViewModel.Contact);
            // Read only after SaveContactFull has run on the contact.
            long parentId = ViewModel.Contact.LocalId;

            // save the phones
            List<ContactFull_Phone> savedPhones = new List<ContactFull_Phone>();
            foreach(var aPh in phonesContainers) {
                // The tracked record for this row, or null when the row was added on screen.
                var thePhone = aPh.Value;
                var p = GetPhoneFromContainer(aPh.Key);
                // Rows with an empty number are skipped. That drops blank rows, and it also drops
                // a stored phone whose number was cleared; the loop below then treats that phone
                // as removed.
                if (!string.IsNullOrEmpty(p.PhoneNumber)) {
                    p.IsDirty = 1;
                    p.IsActive = 1;
                    p.ParentId = parentId;
                    // Copying both IDs ties the row to its stored record. A new row keeps whatever
                    // IDs a fresh ContactFull_Phone has.
                    if (thePhone != null) {
                        p.ServerId = thePhone.ServerId;
                        p.LocalId = thePhone.LocalId;
                    }
                    
                    savedPhones.Add(p);
                }
            }

            // Any loaded phone whose LocalId is not among the rows being saved was removed on
            // screen. Phones with ServerId null or 0 are deleted outright; the others are kept,
            // marked inactive and dirty, and saved with the rest. For example, with loaded
            // LocalIds 1 and 2, and row 2 removed with ServerId 40, phone 1 is updated and phone 2
            // is saved as inactive.
            foreach/*delete the removed items*/(var exPhone in ViewModel.ContactPhones.Where(x => !savedPhones.Any(newPhone => newPhone.LocalId == x.LocalId))) {
                if (exPhone.ServerId == null || exPhone.ServerId == 0) {
                    App.ContactsDatabase.DeleteContactFull_Phone(Convert.ToInt32(exPhone.LocalId));
                    continue;
                }
                exPhone.IsActive = 0;
                exPhone.IsDirty = 1;
                exPhone.ParentId = parentId;
                savedPhones.Add(exPhone);
            }
            foreach (var phone in savedPhones) {
                App.ContactsDatabase.SaveContactFull_Phone(phone);
            }
            // save the addresses
            List<ContactFull_Address> savedAddresses = new List<ContactFull_Address>();
            // Addresses follow the same rules as phones, except that an empty city, not an empty
            // number, marks a block to skip.
            foreach (var aAddr in addressesContainers) {
                var addr = aAddr.Value;
                var addrCont = GetAddressFromContainer(aAddr.Key);
                if (!string.IsNullOrEmpty(addrCont.City)) {
                    addrCont.ParentId = parentId;
                    addrCont.IsActive = 1;
                    addrCont.IsDirty = 1;
                    if (addr != null) {
                        addrCont.ServerId = addr.ServerId;
                        addrCont.LocalId = addr.LocalId;
                    }
                    savedAddresses.Add(addrCont);
                }
            }

            // Same removal pass as for phones: local-only addresses are deleted, and server-known
            // ones are deactivated and saved.
            foreach/*delete the removed items*/(var exAddr in ViewModel.ContactAddresses.Where(x => !savedAddresses.Any(newAddr => newAddr.LocalId == x.LocalId))) {
                if (exAddr.ServerId == null || exAddr.ServerId == 0) {
                    App.ContactsDatabase.DeleteContactFull_Address(Convert.ToInt32(exAddr.LocalId));
                    continue;
                }
                exAddr.IsActive = 0;
                exAddr.IsDirty = 1;
                exAddr.ParentId = parentId;
                savedAddresses.Add(exAddr);
            }
            foreach (var addr in savedAddresses) {
                App.ContactsDatabase.SaveContactFull_Address(addr);
            }

            // Each category is reconciled on its own against the terms stored for this contact.
            SaveSearchTerms("Region", ViewModel.Regions);
            SaveSearchTerms("Referral Type", ViewModel.Referrals);
            SaveSearchTerms("Mailing", ViewModel.Mailings);

            CrossSimpleLogger.Current.Debug(string.Format(Strings.MethodFinished, "Save"));
        }

        /// <summary>
        /// For each editor term in the category, a selected term is created or reactivated and then
        /// saved, and an unselected one is deleted if it is stored. Matching is by ServerId. For
        /// example, with stored terms 5 and 7, and editor terms 3 and 5 selected and 7 unselected,
        /// term 3 is created, term 5 is saved as active, and term 7 is deleted.
        /// </summary>
        private void SaveSearchTerms(string categoryName, List<ContactEditorSearchTerm> editorTerms) {
            var existingTerms = App.ContactsDatabase.GetContactFullSearchTermsByParentAndCategory(ViewModel.Contact.LocalId, categoryName, false);
            foreach (var editorTerm in editorTerms) {
                // get the existing term
                var existingTerm = existingTerms.Where(t => t.ServerId == editorTerm.ServerId).FirstOrDefault();
                // Stored terms whose ServerId is absent from editorTerms are never visited, so
                // they are left as they are.
                if (editorTerm.IsSelected) {
                    // the editor says this term is active, so if we don't get one in the db, create one
                    if (existingTerm == null) {
                        existingTerm = new ContactFull_SearchTerm() {
                            CategoryName = categoryName,
                            IsActive = 1,
                            IsDirty = 1,
                            ParentId = ViewModel.Contact.LocalId,
                            ServerId = editorTerm.ServerId,
                            TermName = editorTerm.TermName
                        };
                    } else {
                        existingTerm.IsActive = 1;
                    }
                    existingTerm.IsDirty = 1;
                    App.ContactsDatabase.SaveContactFull_SearchTerm(existingTerm);
                } else {
                    // delete the term if found in the db 
                    if(existingTerm != null) {
                        App.ContactsDatabase.DeleteContactFull_SearchTerm(existingTerm.LocalId);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a modal multi-select of all users, pre-selecting those whose Title exactly equals
        /// one of the comma-separated Owners names.
        /// </summary>
        void ModifyOwnersClicked(object sender, EventArgs ea) {
            CrossSimpleLogger.Current.Debug("ModifyOwnersClicked entered.");
            try {
                PopulateAllUsersIfNeeded();
                var users = new List<OwnerUser>();
                foreach (var user in allUsers.Select(u => u).ToList<User>()) {
                    users.Add(OwnerUser.FromUserObject(user));
                }
                List<OwnerUser> selectedUsers = new List<OwnerUser>();
                // Names are not trimmed here, unlike in GetOnwersIdsByName, so a name with
                // surrounding spaces does not pre-select its user.
                foreach (var name in ViewModel.Owners.Split(',').ToList<string>()) {
                    var theUser = users.Where(u => u.Title == name).FirstOrDefault();
                    if (theUser != null) {
                        selectedUsers.Add(theUser);
                    }
                }
                var page = new SelectMultipleBasePage<OwnerUser>(users, selectedUsers, "Owners");
                page.Title = "Select Owners";
                // When selection completes, both the displayed names and the contact's OwnersIds
                // are rebuilt, and the form is revalidated so the owners indicator updates.
                page.OnSelectionCompleted += selection => {
                    // Titles are joined with a bare comma, which GetOnwersIdsByName splits apart
                    // again before matching names against users.
                    ViewModel.Owners = string.Join(",", selection.Select(u => u.Title).ToList<string>());
                    ViewModel.Contact.OwnersIds = GetOnwersIdsByName();
                    Validate();
                };
                Navigation.PushModalAsync(page, true);
                CrossSimpleLogger.Current.Debug("ModifyOwnersClicked finished.");
            } catch (Exception ex) {
                CrossSimpleLogger.Current.Error("Exception in ModifyOwnersClicked.", ex);
            }
        }
        #endregion
    }
}
