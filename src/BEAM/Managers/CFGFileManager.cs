/*
 * Saves a list of loaded images and slideshow settings to an XML file and reads them back.
 * CreateAndSaveCFGFile writes a File root holding a SlideShow element with ID and Interval
 * attributes, an ImagesCount element, and an Images element. Images has one Image child per file
 * that still exists, each with Number, Path, Name and ID attributes and the file's bytes as Base64
 * text. OpenCFGFile rebuilds models from those attributes only and keeps the parsed document in a
 * static field. The two Read methods query that field, so OpenCFGFile must run first, and they
 * reflect the file opened last.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;

namespace BEAM.Managers
{
    public static class CFGFileManager
    {
        /// <summary>
        /// Set only by OpenCFGFile; both Read methods use it directly, so they depend on an earlier
        /// OpenCFGFile call.
        /// </summary>
        private static XmlDocument doc;

        public static void CreateAndSaveCFGFile(string pathToFile, ObservableCollection<BEAM.Models.LoadedImageModel> images, string slideShowID, int slideShowInterval)
        {
            byte[] array;
            // This local document is separate from the static field, so saving a file does not
            // change what the Read methods return.
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("File"));

            XmlElement slideShowElem = doc.CreateElement("SlideShow");
            slideShowElem.SetAttribute("ID", slideShowID);
            slideShowElem.SetAttribute("Interval", slideShowInterval.ToString());
            root.AppendChild(slideShowElem);


            XmlElement imagesCount = doc.CreateElement("ImagesCount");
            // Counts every image passed in, including any whose file is missing and skipped below,
            // so this number can exceed the Image children written.
            imagesCount.InnerText = images.Count.ToString();
            root.AppendChild(imagesCount);

            XmlElement images_elem = doc.CreateElement("Images");
            root.AppendChild(images_elem);
            for (int i = 0; i < images.Count; i++)
            {
                if (File.Exists(images[i].Path))
                {
                    array = File.ReadAllBytes(images[i].Path);

                    XmlElement imageElem = doc.CreateElement("Image");
                    imageElem.SetAttribute("Number", images[i].Number.ToString());
                    imageElem.SetAttribute("Path", images[i].Path);
                    imageElem.SetAttribute("Name", images[i].Name);
                    imageElem.SetAttribute("ID", images[i].ID.ToString());

                    // The whole file is embedded as Base64, so every 3 bytes become 4 characters.
                    imageElem.InnerText = Convert.ToBase64String(array);

                    images_elem.AppendChild(imageElem);
                    Array.Clear(array, 0, array.Length);
                }
            }

            doc.Save(pathToFile);
        }

        public static ObservableCollection<BEAM.Models.LoadedImageModel> OpenCFGFile(string pathToFile)
        {
            ObservableCollection<BEAM.Models.LoadedImageModel> images = new ObservableCollection<BEAM.Models.LoadedImageModel>();
            doc = new XmlDocument();
            // With no resolver, external resources the file refers to, such as an external DTD,
            // are not fetched during Load.
            doc.XmlResolver = null;
            doc.Load(pathToFile);

            XmlNode imagesNode = doc.DocumentElement.SelectSingleNode("/File/Images");
            // Each child of Images becomes a model built from its attributes only; the Base64
            // content is not decoded here, so Path is the model's only link to the image data.
            foreach (XmlNode item in imagesNode.ChildNodes)
            {
                BEAM.Models.LoadedImageModel img = new BEAM.Models.LoadedImageModel();
                img.Path = item.Attributes["Path"].InnerText;
                img.Number = Convert.ToInt16(item.Attributes["Number"].InnerText);
                img.Name = item.Attributes["Name"].InnerText;
                // ID is optional; without it the model keeps its default ID.
                if (item.Attributes["ID"] != null)
                {
                    img.ID = Convert.ToUInt64(item.Attributes["ID"].InnerText);
                }

                images.Add(img);
            }

            return images;
        }
        public static string ReadSlideShowIDFromFile()
        {
            string slideShowID = "0";
            XmlNode slideShow = doc.DocumentElement.SelectSingleNode("/File/SlideShow");
            if (slideShow != null)
            {
                slideShowID = slideShow.Attributes["ID"].InnerText;
            }

            return slideShowID;
        }

        public static int ReadSlideShowIntervalFromFile()
        {
            // Used when the SlideShow element or its Interval attribute is missing.
            int slideShowInterval = 5;
            XmlNode slideShow = doc.DocumentElement.SelectSingleNode("/File/SlideShow");
            if (slideShow != null)
            {
                if (slideShow.Attributes["Interval"] != null)
                {
                    slideShowInterval = Convert.ToInt32(slideShow.Attributes["Interval"].InnerText);
                }
            }

            return slideShowInterval;
        }
    }
}
