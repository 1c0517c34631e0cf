/*
 * Indexes the direct children of an XML string's root element by tag name and returns their text
 * as substrings of the original string. The constructor reads the input once through getNextTag,
 * which advances the shared currentPos counter. For each first-level element it records in
 * firstLevelTags the character offsets of its content; deeper elements only change the nesting
 * depth. The lookup methods turn those offsets back into substrings, with or without the
 * surrounding tags. To reach deeper elements, a caller passes one element's text, tags included,
 * to a new parser, as main does.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;

namespace DorlaRex.Domain.Verification
{
    public class SimpleXmlParser
    {	
        /// <summary>
        /// Kept so that lookups can cut content out of it with the offsets stored in
        /// firstLevelTags.
        /// </summary>
        private String xml;
        /// <summary>
        /// Number of characters read so far. Right after getNextTag returns a tag, it equals the
        /// index just past that tag's '&gt;'.
        /// </summary>
        private int currentPos;

        /// <summary>
        /// Maps a first-level tag name to a TagPos when the name occurs once. On its second
        /// occurrence the entry becomes an ArrayList of TagPos in document order.
        /// </summary>
        private Hashtable firstLevelTags = new Hashtable();
        private String rootTag;

        public SimpleXmlParser(String xml) {
            try {
                this.xml = xml;					
                TextReader reader = new StringReader(xml);

                // The first tag read is taken as the root. Only its closing tag at depth zero, or
                // the end of input, stops the scan below.
                rootTag = getNextTag(reader);

                bool closingTag = false;
                int nestedLevel = 0;                

                String startingTag = "";
                int startingPos = 0;
                int endingPos = 0;


                while (true) {				
                    String tag = getNextTag(reader);                

                    // "///END///" is the value getNextTag returns when the reader is exhausted, so
                    // unclosed input still ends the loop.
                    if ((tag.Equals("/" + rootTag) && nestedLevel == 0) || tag.Equals("///END///")) {
                        break;
                    }

                    closingTag = tag.StartsWith("/");

                    if(closingTag) {
                        nestedLevel--;

                        // Depth zero after a closing tag means a first-level element has just
                        // ended. Closings of deeper elements only decrease the depth.
                        if(nestedLevel == 0) {
                            if(!tag.Equals("/" + startingTag)) {
                                // A mismatched closing tag is only reported; the element is still
                                // recorded under startingTag.
                                Console.WriteLine("invalid xml starting tag: " + startingTag + " closing tag: " + tag);
                            }

                            // Points at the '<' of the closing tag. For "<a><b>x</b></a>", reading
                            // "</b>" leaves currentPos at 11; 11 - (2 + 2) = 7, the index of that
                            // '<'.
                            endingPos = currentPos - (tag.Length + 2);                        
                        
                            // A repeated name turns a single TagPos into a two-element list, and
                            // later repeats append to that list, so document order is kept.
                            Object tmp = firstLevelTags[startingTag];
                            if (tmp == null){
                                firstLevelTags.Add(startingTag, new TagPos(startingPos, endingPos));
                            }
                            else if (tmp is TagPos){
                                TagPos oldPos = (TagPos)tmp;
                                ArrayList newAL = new ArrayList();
                                newAL.Add(oldPos);
                                newAL.Add(new TagPos(startingPos, endingPos));

                                firstLevelTags.Remove(startingTag);
                                firstLevelTags.Add(startingTag, newAL);                        
                            }
                            else if (tmp is ArrayList){                            
                                ArrayList tmpAL = (ArrayList)tmp;
                                tmpAL.Add(new TagPos(startingPos, endingPos));
                            }
                        }
                    }
                    else {
                        if(nestedLevel == 0) {
                            startingTag = tag;
                            // currentPos here is the index just past the opening '>', i.e. the
                            // first content character (6 in the "<a><b>x</b></a>" example).
                            startingPos = currentPos;
                        }

                        nestedLevel++;
                    }                
                }            
            }
            catch (IOException e) {           
                Console.WriteLine(e.StackTrace);
            }
        }       
        
        /// <summary>
        /// Start is the index of the first content character and end the index of the closing tag's
        /// '&lt;', so end minus start is the content length.
        /// </summary>
        private class TagPos{        
            public int tagStartPos;
            public int tagEndPos;

            public TagPos(int tagStartPos, int tagEndPos){
                this.tagStartPos = tagStartPos;
                this.tagEndPos = tagEndPos;
            }
        }
                
        /// <summary>
        /// True only for a name that occurred at least twice among the root's children. A missing
        /// name or a single occurrence gives false.
        /// </summary>
        public bool isList(String tag) {
            Object tmp = firstLevelTags[tag];
            if (tmp == null){            
                return false;
            }
            else if (tmp is ArrayList){      
                return true;                
            }                

            return false;
        }
        
        /// <summary>
        /// Returns "" for an unknown name and the first occurrence when the name repeats.
        /// </summary>
        public String getTagContent(String tag, bool includeTag) {            
            Object tmp = firstLevelTags[tag];
            if (tmp == null) {
                return "";
            }
            else if (tmp is ArrayList){
                tmp = ((ArrayList)tmp)[0];
            }

            TagPos tagPos = (TagPos)tmp;
            if (includeTag) {             
                // Both offsets step over the tag text. In the example, st = 6 - 3 = 3, the '<' of
                // "<b>", and en = 7 + 4 = 11, giving "<b>x</b>". This only lines up when the tag
                // text is exactly the name, with no attributes or spaces.
                int st = tagPos.tagStartPos - (tag.Length + 2);
                int en = tagPos.tagEndPos + (tag.Length + 3);

                return xml.Substring(st, en - st);
            }
            else {            
                return xml.Substring(tagPos.tagStartPos, tagPos.tagEndPos - tagPos.tagStartPos);
            }		
        }
        
        /// <summary>
        /// Returns every occurrence in document order, even a single one, and an empty list for an
        /// unknown name. Offsets are computed as in getTagContent.
        /// </summary>
        public ArrayList getTagContents(String tag, bool includeTag) {
            Object tmp = firstLevelTags[tag];
            if(tmp == null) {
                return new ArrayList();
            }

            ArrayList contents = new ArrayList();

            if(tmp is ArrayList){
                ArrayList ary = (ArrayList)tmp;

                for(int i = 0; i < ary.Count; i++) {
                    TagPos tagPos =(TagPos)ary[i];

                    if (includeTag) {
                        int st = tagPos.tagStartPos - (tag.Length + 2);
                        int en = tagPos.tagEndPos + (tag.Length + 3);

                        contents.Add(xml.Substring(st, en - st));
                    }
                    else {
                        contents.Add(xml.Substring(tagPos.tagStartPos, tagPos.tagEndPos - tagPos.tagStartPos));
                    }
                }            
            }
            else {
                TagPos tagPos =(TagPos)tmp;
                
                if (includeTag) {
                    int st = tagPos.tagStartPos - (tag.Length + 2);
                    int en = tagPos.tagEndPos + (tag.Length + 3);

                    contents.Add(xml.Substring(st, en - st));
                }
                else {
                    contents.Add(xml.Substring(tagPos.tagStartPos, tagPos.tagEndPos - tagPos.tagStartPos));
                }
            }

            return contents;
        }
        
        public String getRootTag() {
            return rootTag;
        }
        
        /// <summary>
        /// A two-state scanner: state 0 skips text until '&lt;', and state 1 collects characters
        /// until '&gt;'. It returns the collected text, including a leading '/' for closing tags,
        /// and only prints a message for a stray '&gt;' outside or '&lt;' inside a tag.
        /// </summary>
        private String getNextTag(TextReader r) {
            StringBuilder sb = new StringBuilder();
            int i = 0;            
            while(true){
                int c = r.Read();
                if(c == -1){
                    return "///END///";
                }

                // Counted before the switch, so every character, including '<', '>' and skipped
                // text, moves the position on.
                currentPos++;
                switch(i) {
                    case 0:
                        if(c == '<') {
                            i = 1;
                        }
                        else if(c == '>'){
                            Console.WriteLine("invalid gibi");
                        }
                        break;

                    case 1:
                        if(c == '<') {
                            Console.WriteLine("invalid gibi");
                        }
                        else if(c == '>'){
                            i = 2;
                            return sb.ToString();
                        }
                        else {
                            sb.Append((char)c);
                        }					
                        break;

                    case 2:
                        Console.WriteLine("buraya gelmemesi gerek");
                        break;
                }
            }				
        }

        /// <summary>
        /// Reads a result file, prints the "status" element with and without its tags, then prints
        /// each certificate's content.
        /// </summary>
        public static void main(String[] args) {
            StringBuilder sbuild = new StringBuilder();
            using (StreamReader reader = new StreamReader(File.OpenRead("/MideVia/tmp/tmpCertVerResult.xml"))) {
                String line;
                // ReadLine drops line breaks, so the parsed text has none and every offset refers
                // to the joined string.
                while((line = reader.ReadLine()) != null){
                    sbuild.Append(line);
                }
            }

            SimpleXmlParser parser = new SimpleXmlParser(sbuild.ToString());
            Console.WriteLine("status:" + parser.getTagContent("status", true));
            Console.WriteLine("status:" + parser.getTagContent("status", false));
            
            // The tags are included so that "ca-certificates" becomes the root of the second
            // parser, making its "certificate" children first-level and thus reachable.
            SimpleXmlParser certificatesParser = new SimpleXmlParser(parser.getTagContent("ca-certificates", true));
            foreach (String certificate in certificatesParser.getTagContents("certificate", false)) {
                Console.WriteLine(certificate);
            }
        }		
    }
}
