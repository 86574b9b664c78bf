/*
 * Drives the router's models, its JSON serializer and the NDI routing calls without the window,
 * checking results against what the NDI runtime lists on this machine. Routed builds an output fed
 * by the shared camera input and creates its routing; Listed reads the names the find functions
 * report; TempFile gives each serialization test its own file. DestroyRouting at the end of a test
 * removes its routing, so that name is not listed in later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Application.NDI.Router;
using Components.UI.Controls.NdiSourceControl;
using NewTek;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Router
{
    // The router's window cannot be loaded here (WPF); these run the models, the serializer and the routing stand-in as
    // MainWindow calls them. MainWindow's own steps (CopyButtonStyle's assignments, the clipboard) are not run.
    public class RouterTests
    {
        /// <summary>
        /// One source shared by the tests; its FullName is what the routings are expected to
        /// report.
        /// </summary>
        private static readonly SourceItem Camera = new SourceItem { FullName = "CAMERA-PC (Cam 1)" };

        // The names the NDI runtime's find functions list now.
        private static List<string> Listed()
        {
            // Local sources are included so this machine's own routings appear in the list.
            var settings = new NDIlib.find_create_t { show_local_sources = true };
            var finder = NDIlib.find_create_v2(ref settings);
            var sources = NDIlib.find_get_current_sources(finder, out uint count);
            var size = Marshal.SizeOf<NDIlib.source_t>();
            // The runtime returns a pointer to count source_t structures laid out one after
            // another, so item i starts i times the structure size past it.
            return Enumerable.Range(0, (int)count)
                .Select(i => Marshal.PtrToStringUTF8(Marshal.PtrToStructure<NDIlib.source_t>(sources + i * size).p_ndi_name)).ToList();
        }

        // As MainWindow.UpdateRoutingMapping routes the input to a selected output.
        private static RouterOutputModel Routed(string routingName)
        {
            var output = new RouterOutputModel(0, routingName) { RouterInputModel = new RouterInputModel(0) { SourceItem = Camera } };
            // Per the tests, this call creates the routing under the output's name and points it
            // at the input's source; with an empty name no routing is made.
            output.UpdateRouterSelectedSource();
            return output;
        }

        private static string TempFile() => Path.Combine(Path.GetTempPath(), "router-" + Guid.NewGuid() + ".json");

        [Fact]
        public void RoutingAnInputsSourceToAnOutputCreatesAndChangesItsRouting()
        {
            var output = Routed("Router Test Route");

            Assert.Contains($"{NDIlib.MachineName} (Router Test Route)", Listed());
            // RoutedSource reads back from the handle which source the routing now carries.
            Assert.Equal(Camera.FullName, NDIlib.RoutedSource(output.RouterController.RoutingInstancePtr));
            Assert.Equal(Camera.FullName, output.SelectedSource);
            output.DestroyRouting();

            // An output without a routing name has no routing.
            Assert.Equal(IntPtr.Zero, Routed("").RouterController.RoutingInstancePtr);
        }

        [Fact]
        public void RenamingAnOutputRecreatesItsRoutingUnderTheNewName()
        {
            var output = Routed("Router Test Old Name");
            object renamed = null;
            output.OnRoutingNameChanged += (sender, e) => renamed = sender;

            // Setting the name alone replaces the routing: the old name is no longer listed, the
            // new one is, and OnRoutingNameChanged fires with the output as sender.
            output.RoutingName = "Router Test New Name";

            var listed = Listed();
            Assert.DoesNotContain($"{NDIlib.MachineName} (Router Test Old Name)", listed);
            Assert.Contains($"{NDIlib.MachineName} (Router Test New Name)", listed);
            Assert.Equal(Camera.FullName, NDIlib.RoutedSource(output.RouterController.RoutingInstancePtr));
            Assert.Same(output, renamed);
            output.DestroyRouting();
        }

        [Fact]
        public void DestroyRoutingWithdrawsTheOutput()
        {
            var output = Routed("Router Test Removed");

            output.DestroyRouting();

            Assert.DoesNotContain($"{NDIlib.MachineName} (Router Test Removed)", Listed());
            // The handle is reset to zero, the same value an output without routing has.
            Assert.Equal(IntPtr.Zero, output.RouterController.RoutingInstancePtr);
        }

        [Fact]
        public void TheLayoutRoundTripsThroughSerializerAndItsRoutingIsRestored()
        {
            var layout = new SerializationModel();
            var input = new RouterInputModel(0) { Label = "Cam", SourceItem = Camera };
            layout.RouterInputModels.Add(input);
            var output = new RouterOutputModel(0, "Router Test Layout") { RouterInputModel = input, IsBoldChecked = true, BackgroundColor = "#FFE81123" };
            layout.RouterOutputModels.Add(output);
            layout.RouterPresetModels.Add(new RouterPresetModel(0) { Label = "Show" });
            var path = TempFile();

            Serializer.Serialize(layout, path);
            var loaded = Serializer.Deserialize<SerializationModel>(path);
            File.Delete(path);

            var loadedOutput = loaded.RouterOutputModels.Single();
            Assert.Equal(("Cam", Camera.FullName), (loaded.RouterInputModels[0].Label, loaded.RouterInputModels[0].SourceItem.FullName));
            // IsBoldChecked comes back as the derived FontWeight "Bold".
            Assert.Equal(("Router Test Layout", "Bold", "#FFE81123"), (loadedOutput.RoutingName, loadedOutput.FontWeight, loadedOutput.BackgroundColor));
            // Loading links the output to the loaded input instance itself, not to a separate
            // copy.
            Assert.Same(loaded.RouterInputModels[0], loadedOutput.RouterInputModel);
            Assert.Equal("Show", loaded.RouterPresetModels.Single().Label);
            Assert.Equal(Camera.FullName, NDIlib.RoutedSource(loadedOutput.RouterController.RoutingInstancePtr));
            loadedOutput.DestroyRouting();

            // With the file deleted, Deserialize returns null rather than throwing.
            Assert.Null(Serializer.Deserialize<SerializationModel>(path));
        }

        [Fact]
        public void RecallingAPresetTakesOverTheParkedRoutingOfTheSameName()
        {
            var live = Routed("Router Test Preset");
            var preset = new SerializationModel();
            preset.RouterOutputModels.Add(live);
            var path = TempFile();
            Serializer.Serialize(preset, path);

            // As MainWindow.LoadRouterSettings parks the live routings before it loads the preset.
            var handle = live.RouterController.RoutingInstancePtr;
            // RouterOutputInstances maps a parked handle to its routing name; zeroing the live
            // pointer leaves the dictionary as the only holder.
            RouterOutputModel.RouterOutputInstances.Add(handle, live.RoutingName);
            live.RouterController.RoutingInstancePtr = IntPtr.Zero;
            var recalled = Serializer.Deserialize<SerializationModel>(path).RouterOutputModels.Single();
            File.Delete(path);

            // A loaded output whose name matches a parked routing takes that handle and removes
            // the entry, so no second routing is created.
            Assert.Equal(handle, recalled.RouterController.RoutingInstancePtr);
            Assert.False(RouterOutputModel.RouterOutputInstances.ContainsKey(handle));
            // Exactly one listing under the name shows the routing was reused, not duplicated.
            Assert.Single(Listed(), $"{NDIlib.MachineName} (Router Test Preset)");
            recalled.DestroyRouting();
        }

        [Fact]
        public void TheCopiedStylePayloadCarriesEveryMemberPasteCopies()
        {
            var styled = new RouterInputModel(3)
            {
                IsBoldChecked = true, IsFontStyleItalic = true, IsTextDecorationUnderline = true,
                IsFontMediumSizeChecked = false, IsFontLargeSizeChecked = true,
                ForegroundColor = "#FF000000", BackgroundColor = "#FFFFF100",
            };

            // As MainWindow.GetDataObject and OnPasteCommandExecuted pass the style through the clipboard.
            var data = new RouterDataOject { RouterStyleDataJsonString = JsonConvert.SerializeObject(styled) };
            // Read back as the base type, so only base members can come through the payload.
            var pasted = JsonConvert.DeserializeObject<RouterBaseModel>(data.RouterStyleDataJsonString);

            // FontSize, FontStyle, FontWeight and TextDecorationCollection are derived from the
            // flags: large size checked gives LargeFontSize, italic gives "Italic", bold gives
            // "Bold" and underline gives "Underline".
            Assert.Equal(
                (RouterBaseModel.LargeFontSize, "Italic", "Bold", "#FF000000", "#FFFFF100", "Underline"),
                (pasted.FontSize, pasted.FontStyle, pasted.FontWeight, pasted.ForegroundColor, pasted.BackgroundColor, pasted.TextDecorationCollection));
            Assert.Equal((true, true, false, false, true, true),
                (pasted.IsBoldChecked, pasted.IsFontLargeSizeChecked, pasted.IsFontMediumSizeChecked, pasted.IsFontSmallSizeChecked,
                 pasted.IsFontStyleItalic, pasted.IsTextDecorationUnderline));
        }

        [Fact]
        public void AShortSavedLayoutIsFilledUpWithoutDuplicateIndexes()
        {
            var layout = new SerializationModel();
            layout.RouterInputModels.Add(new RouterInputModel(0));
            layout.RouterInputModels.Add(new RouterInputModel(2));
            var path = TempFile();
            Serializer.Serialize(layout, path);
            var loaded = Serializer.Deserialize<SerializationModel>(path);
            File.Delete(path);

            // As MainWindow.PopulateRouterModels fills the short layout up to the NumInputs setting.
            RouterBaseModel.FillUp(loaded.RouterInputModels, 8, i => new RouterInputModel(i));

            // The loaded inputs have indexes 0 and 2; six new ones are added to reach 8, and none
            // of them may reuse 0 or 2.
            Assert.Equal(8, loaded.RouterInputModels.Select(m => m.Index).Distinct().Count());
            Assert.Equal(8, loaded.RouterInputModels.Count);
        }
    }
}
