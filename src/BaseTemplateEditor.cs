/*
 * Edits a document value and keeps a list of named templates that can be saved from it and loaded
 * back into it. Choosing a template replaces the edited value and passes it to the optional
 * callback. Saving asks for a name and adds a copy under that name. Deleting removes the selected
 * template from the list and its node from the explorer tree. The delete command is enabled only
 * while a template is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using WebAppTester.Entities;

namespace WebAppTester.UI
{
    public abstract class BaseTemplateEditor<TValue> : BaseDocumentView<TValue>
        where TValue : class, IName, new()
    {
        private TValue _selectedTemplate;
        private Action<TValue> _templateSelected;

        private Visibility _templatesVisibility;
        public abstract IList<TValue> Templates { get; }


        public BaseTemplateEditor(Action<TValue> templateSelected = null)
        {
            SaveTemplateCommand = new Command(SaveTemplate);
            DeleteTemplateCommand = new Command(DeleteTemplate);
            _templateSelected = templateSelected;
            UpdateControls();
        }

        protected void UpdateControls()
        {
            DeleteTemplateCommand.IsEnabled = _selectedTemplate != null;
        }

        public TValue SelectedTemplate
        {
            get => _selectedTemplate;
            set
            {
                if (_selectedTemplate == value) return;

                _selectedTemplate = value;
                if (_selectedTemplate != null) Value = _selectedTemplate;
                // When the selection is cleared, the callback receives the current Value instead
                // of null.
                _templateSelected?.Invoke(_selectedTemplate ?? Value);
                UpdateControls();
                OnPropertyChanged(nameof(SelectedTemplate));
            }
        }

        public Visibility TemplatesVisibility
        {
            get => _templatesVisibility;
            set
            {
                if (_templatesVisibility == value) return;
                _templatesVisibility = value;
                OnPropertyChanged(nameof(TemplatesVisibility));
            }
        }

        public void SaveTemplate()
        {
            // A null or empty answer ends the save with nothing added.
            var newName = InputBox<string>.Show(Value?.Name ?? "", "Name", "Sava Template");
            if (string.IsNullOrEmpty(newName)) return;

            var template = Templates.FirstOrDefault(a => a.Name == newName);

            // Only an unused name creates a template; an existing name changes nothing. The template
            // is a copy of the edited value with an Id of its own.
            if (template == null)
            {
                // Serializing to JSON and back produces a separate object, so later edits to Value
                // leave the saved template unchanged.
                var data = JObject.FromObject(Value);
                data.Remove("Id");
                template = data.ToObject<TValue>();
                template.Name = newName;
                Templates.Add(template);
                SelectedTemplate = template;
                OnPropertyChanged(nameof(Templates));
            }
        }

        public void DeleteTemplate()
        {
            var template = _selectedTemplate;
            Templates.Remove(template);
            SelectedTemplate = null;
            OnPropertyChanged(nameof(Templates));

            // The lookup starts at the first explorer root item and compares values by reference.
            // A node found there is removed from its parent's children.
            var item = Services.GetService<PanelManager>().Panel<ExplorerPanel>().Root[0].FindItemByValue(template);
            if (item != null)
                (item.Parent as ItemView)?.ChildItems.Remove(item);
        }

        public Command SaveTemplateCommand { get; } 
        public Command DeleteTemplateCommand { get; } 
    }
}
