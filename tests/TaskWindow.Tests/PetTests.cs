/*
 * Checks the pet sprite data copied beside the test assembly. For each of five breeds it reads the
 * frame list from pet-frames.json and requires every frame rectangle to have a positive size and
 * to lie inside that breed's sheet image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class PetTests {
  // Every breed the pet command accepts has its 24 frames, read as PetWindow reads them, inside its sheet.
  [Fact]
  public void EveryBreedHasItsFramesInsideItsSheet() {
    string folder = AppDomain.CurrentDomain.BaseDirectory;
    var data = new JavaScriptSerializer { MaxJsonLength = 1 << 20 }.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "pet-frames.json")));
    foreach (string breed in new[] { "tuxedo", "blue", "ginger", "ragdoll", "siamese" }) {
      var pet = (Dictionary<string, object>)data["groom-" + breed];
      // Each frame is a JSON array turned into ints and read as x, y, width, height; for example
      // [10,20,30,40] fits a 100 by 100 sheet because 10+30 and 20+40 are both at most 100.
      var frames = ((IEnumerable)pet["frames"]).Cast<object>().Select(f => ((IEnumerable)f).Cast<object>().Select(Convert.ToInt32).ToArray()).ToList();
      Assert.Equal(24, frames.Count);
      // The image is opened inside using so the file is released after each breed's frames are
      // checked.
      using (var sheet = Image.FromFile(Path.Combine(folder, "groom-" + breed + "-191.png")))
        Assert.All(frames, x => Assert.True(x[2] > 0 && x[3] > 0 && new Rectangle(0, 0, sheet.Width, sheet.Height).Contains(new Rectangle(x[0], x[1], x[2], x[3]))));
    }
  }
}
