/*
 * Checks the settings helpers: enum captions from attributes, selectable lists whose change
 * notices carry the list's own name, enum lists that hold a change until it is confirmed, and XML
 * save and load of nested ChangesNotifier objects. Notices records PropertyChanged names in the
 * order they are raised, so tests can check both which names appear and their sequence.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using milaNo.UI.Tools;
using Xunit;

namespace SA01.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// One member for each caption source: Display attribute, Description attribute, none.
        /// </summary>
        public enum Sample
        {
            [Display("Shown")] A = 1,
            [Description("Described")] B = 2,
            C = 3,
        }

        public class Child : ChangesNotifier
        {
            /// <summary>
            /// Counts how often loading calls Deserialized; the override still calls base, so only
            /// the count differs.
            /// </summary>
            public int DeserializedCalls;
            public ListItemList List { get; set; } = new ListItemList();
            public override void Deserialized()
            {
                DeserializedCalls++;
                base.Deserialized();
            }
        }

        public class Parent : ChangesNotifier
        {
            public Child Child { get; set; } = new Child();
            /// <summary>
            /// Built with false, so a Value that is set stays unconfirmed until ConfirmChange.
            /// </summary>
            public EnumList<Sample> Choice { get; set; } = new EnumList<Sample>(Sample.A, false);
        }

        /// <summary>
        /// Names differ from IDs ("n1" for "1"), so a check by ID can't pass by matching names.
        /// </summary>
        static List<ListItem> Items(params string[] ids) => ids.Select(id => new ListItem { ID = id, Name = "n" + id }).ToList();

        static List<string> Notices(INotifyPropertyChanged source)
        {
            var names = new List<string>();
            // The handler stays attached, so the returned list keeps filling after Notices
            // returns.
            source.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        [Fact]
        public void GetDescriptionReadsDisplayThenDescriptionThenName()
        {
            Assert.Equal("Shown", Sample.A.GetDescription());
            Assert.Equal("Described", Sample.B.GetDescription());
            Assert.Equal("C", Sample.C.GetDescription());
        }

        [Fact]
        public void ListValueNotifiesWithNameAndCheckedSelects()
        {
            var list = new ListItemList(null, Items("1", "2"), true) { Name = "Device" };
            var notices = Notices(list);
            list.Items[1].Checked = true;
            // Checking an item selects it and unchecks the other one.
            Assert.Same(list.Items[1], list.Value);
            Assert.False(list.Items[0].Checked);
            // Two notices in order: Value, then the list's Name.
            Assert.Equal(new[] { "Value", "Device" }, notices);
        }

        [Fact]
        public void SetRangeKeepsSelectionByIdAndDropsVanishedOne()
        {
            var list = new ListItemList(null, Items("1", "2"), true);
            list.Value = list.Items[1];
            // The new range holds a fresh item with ID 2; the selection moves to that item rather
            // than keeping the old object.
            list.SetRange(Items("2", "3"));
            Assert.Equal("2", list.Value.ID);
            Assert.Same(list.Items[0], list.Value);
            list.SetRange(Items("4"));
            // No item with ID 2 remains, so Value becomes null.
            Assert.Null(list.Value);
        }

        [Fact]
        public void EnumListConfirmsAtOnceOnlyWithAutoConfirm()
        {
            var auto = new EnumList<Sample>(Sample.A, true);
            auto.Value = Sample.B;
            Assert.Equal(Sample.B, auto.SafeValue);

            var held = new EnumList<Sample>(Sample.A, false) { Name = "FFTResolution" };
            var notices = Notices(held);
            held.Value = Sample.C;
            // SafeValue keeps A until ConfirmChange; the int readings are the enum numbers, A = 1
            // and C = 3.
            Assert.Equal(Sample.A, held.SafeValue);
            Assert.Equal(1, held.SafeIntValue);
            Assert.Equal(3, held.IntValue);
            held.ConfirmChange();
            Assert.Equal(Sample.C, held.SafeValue);
            // The notices name Value and then the list's Name, here FFTResolution.
            Assert.Equal(new[] { "Value", "FFTResolution" }, notices);
        }

        [Fact]
        public void XmlRoundTripDeserializesNestedNotifiers()
        {
            // A fresh random folder for each run, so runs never read each other's file.
            var path = Path.Combine(Path.GetTempPath(), "sa01-tests", Path.GetRandomFileName(), "settings.xml");
            var saved = new Parent();
            saved.Child.List.SetRange(Items("1", "2"));
            saved.Child.List.Value = saved.Child.List.Items[1];
            saved.Choice.Value = Sample.C;
            XMLIO.Save(path, saved);

            var loaded = XMLIO.Load<Parent>(path);
            // Deserialized ran exactly once on the nested child during loading.
            Assert.Equal(1, loaded.Child.DeserializedCalls);
            Assert.Equal("2", loaded.Child.List.Value.ID);
            Assert.Equal(2, loaded.Child.List.Items.Count);
            // Choice was only set, never confirmed, before saving, yet the loaded copy reports C
            // as SafeValue.
            Assert.Equal(Sample.C, loaded.Choice.SafeValue);
        }
    }
}
