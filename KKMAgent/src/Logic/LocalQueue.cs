/*
 * A disk-backed work queue: each item is written as a JSON file into a folder named after T beside
 * the executable, kept in memory, and handed to a callback on its own worker thread until the
 * callback returns true, after which the file is deleted. Add persists an item, Run makes it
 * visible to the worker and wakes it, and Cancel discards a persisted item that will not be run.
 * Files left from an earlier run are reloaded by the constructor and processed again. A separate
 * _complete folder records finished items by key so callers can detect duplicates.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace KKMAgent.Logic {

    public class LocalQueueSettings {
        /// <summary>
        /// Seconds the worker sleeps after the callback returns false for an item.
        /// </summary>
        public int RepeatTimeout = 10;
    }

    public class LocalQueue<T> where T : class {
        public struct QueueItem {
            public string FileName;
            public T Item;
        }

        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Signalled by Run and on application exit to wake a worker waiting on an empty queue.
        /// </summary>
        private readonly System.Threading.AutoResetEvent _Event = new System.Threading.AutoResetEvent(false);
        private readonly Func<T, bool> _Callback;
        private readonly List<QueueItem> _Queue = new List<QueueItem>();
        private readonly string _DirName;
        private readonly Random _Rnd = new Random();
        private readonly object _GenFileNameLock = new object();
        private readonly int _RepeatTimeout = 10;
        private bool _Exit;
        /// <summary>
        /// Serialises SaveComplete with ClearOutdatedFiles so cleanup cannot run while a complete
        /// file is being written.
        /// </summary>
        private object m_lock = new object();

        public LocalQueue(Func<T, bool> callback, LocalQueueSettings settings = null) {
            _Callback = callback;
            if (settings != null)
            {
                _RepeatTimeout = settings.RepeatTimeout;
            }
            _DirName = InitDirectory();
            // Reloading happens before the worker starts, so persisted items are first in line.
            LoadQueuedItems();
            var th = new System.Threading.Thread(WorkThread);
            th.Start();
            // On exit the flag is set and the event signalled, so a worker blocked in WaitOne
            // wakes up and stops.
            Program.AppExit += (o, e) => {
                _Exit = true;
                _Event.Set();
            };
        }

        private void LoadQueuedItems() {
            var fileNames = Directory.GetFiles(_DirName);
            foreach (var file in fileNames) {
                // Only .json files count; other files in the folder are ignored and left in place.
                if (!file.EndsWith(".json"))
                {
                    continue;
                }
                var content = File.ReadAllText(file);
                T data;
                try
                {
                    data = JsonConvert.DeserializeObject<T>(content);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    _Logger.Warn("Invalid file " + file);
                    File.Delete(file);
                    continue;
                }
                // Unreadable or empty files are deleted rather than retried, so one corrupt file
                // cannot block the queue.
                if (content == "" || data == null)
                {
                    _Logger.Error("Invalid file, name file " + file + ", text: " + content);
                    File.Delete(file);
                }
                else
                {
                    _Queue.Add(new QueueItem {
                        FileName = Path.GetFileName(file),
                        Item = data
                    });
                }
            }
        }

        /// <summary>
        /// Only writes the file; the item is not processed until Run is called, or until the next
        /// start reloads it from disk.
        /// </summary>
        public QueueItem Add(T item) {
            string dateString;
            lock (_GenFileNameLock)
            {
                // The name is the local time to seven fractional digits plus a random number, e.g.
                // 20xx...1234567-918273.json; the lock is there because Random is not thread-safe.
                dateString = $"{DateTime.Now:yyyyMMddHHmmssfffffff}-{_Rnd.Next()}.json";
            }
            File.WriteAllText(Path.Combine(_DirName, dateString), JsonConvert.SerializeObject(item));
            return new QueueItem {
                FileName = dateString,
                Item = item
            };
        }

        /// <summary>
        /// проверка на уникальность файла - существует ранее или нет?
        /// </summary>
        /// <returns>true если файл найден и дубль!</returns>
        public bool CheckComplete(string a_name) {
            // Complete markers live in a sibling folder, e.g. KkmPrint_complete next to KkmPrint.
            var dirName = _DirName + "_complete";
            if (!Directory.Exists(dirName)) {
                Directory.CreateDirectory(dirName);
                _Logger.Info("File duplication protection procedure: folder create");
            }
            var fileName = GetCompletePath(dirName, a_name + ".json");
            if (fileName == null) {
                _Logger.Warn("File duplication protection procedure: invalid name " + a_name);
                // A name that would resolve outside the complete folder is reported as not a
                // duplicate.
                return false;
            }
            return File.Exists(fileName);
        }

        /// <summary>
        /// Returns the full path only if it stays inside dirName, compared without case; a name
        /// such as ..\x.json resolves outside it and gives null.
        /// </summary>
        private static string GetCompletePath(string dirName, string fileName) {
            // The trailing separator stops a sibling folder whose name merely starts with the same
            // text from passing the prefix check.
            var baseDir = Path.GetFullPath(dirName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// создать в спец папке признак того, что файл обработан
        /// </summary>
        /// <param name="a_name">имя файла</param>
        /// <param name="a_item">объект для сохранения в файл</param>
        /// <param name="a_genName">true - добавить к имени файла данные журнала, что в один канал поступает несколько идентичных файлов</param>
        public void SaveComplete(string a_name, T a_item, bool a_genName = false) {
            var dirName = _DirName + "_complete";
            if (!Directory.Exists(dirName)) {
                Directory.CreateDirectory(dirName);
                _Logger.Info("File duplication protection procedure: folder create");
            }
            // создаем имя файла
            string _fileName = GetCompletePath(dirName, a_name + ".json");
            lock (m_lock) { // попытка защитить от многопоточности
                // если указано дополнить имя файла - добавляем
                if (a_genName)
                {
                    lock (_GenFileNameLock)
                    {
                        _fileName = GetCompletePath(dirName, a_name + $"_{DateTime.Now:yyyyMMddHHmmssfffffff}-{_Rnd.Next()}.json");
                    }
                }
                if (_fileName == null) {
                    _Logger.Warn("File duplication protection procedure: invalid name " + a_name);
                    return;
                }
                // сохраняем в файл переданный параметр
                File.WriteAllText(_fileName, JsonConvert.SerializeObject(a_item));
            }
        }

        /// <summary>
        /// удалить устаревшие (старше 7 дней) файлы - обработанные задачи
        /// </summary>
        public void ClearOutdatedFiles() {
            // для предотвращения удаления только что добавленного файла в очередь
            lock (m_lock) {
                // первое, создаем имя папки, где могут находиться обработанные файлы
                var dirName = _DirName + "_complete";
                // создаем таймаут устаревания файлов
                var timeout = DateTime.Now.AddDays(-7);
                // если не существует папка с обработанными файлами
                if (!Directory.Exists(dirName)) {
                    Directory.CreateDirectory(dirName);
                    _Logger.Info("File duplication protection procedure: folder create");
                }
                // создаем объект для работы с данными о файлах в папке
                var dirInfo = new DirectoryInfo(dirName);
                // ищем файлы имеющие дату создания/модификации старше заданного таймаута
                foreach (var fInfo in dirInfo.GetFiles()) {
                    // Files are judged by last write time, so a marker rewritten for the same key
                    // keeps its seven days from the latest write.
                    if (fInfo.LastWriteTime < timeout) {
                        fInfo.Delete();
                        _Logger.Info("File duplication protection procedure: complete delete file " + fInfo.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the item to the in-memory list the worker reads and wakes the worker if it is
        /// waiting.
        /// </summary>
        public void Run(QueueItem item) {
            lock (_Queue)
                _Queue.Add(item);
            _Event.Set();
        }

        /// <summary>
        /// Deletes only the file; call it only for items never passed to Run, since the in-memory
        /// list is not touched.
        /// </summary>
        public void Cancel(QueueItem item) {
            RemoveFile(item.FileName);
        }

        private void RemoveFile(string fileName) {
            File.Delete(Path.Combine(_DirName, fileName));
        }

        private string InitDirectory() {
            // The folder is named after T, e.g. KkmPrint, next to the running assembly.
            var name = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), typeof(T).Name);
            if (!Directory.Exists(name))
            {
                Directory.CreateDirectory(name);
            }
            return name;
        }

        private void WorkThread() {
            while (!_Exit)
            {
                int count;
                // Each pass handles only the items present at its start; items added during the
                // pass wait for the next one.
                lock (_Queue)
                    count = _Queue.Count;
                if (count == 0)
                {
                    _Event.WaitOne();
                }
                else
                {
                    if (_Exit)
                        return;
                    // index moves forward only past items that stay in the list: with three items
                    // where the first fails, index becomes 1, the second succeeds and is removed
                    // at 1, and the third then shifts into index 1.
                    var index = 0;
                    for (var i = 0; i < count; ++i)
                    {
                        QueueItem item;
                        lock (_Queue)
                            item = _Queue[index];
                        try
                        {
                            if (!_Callback(item.Item))
                            {
                                ++index;
                                // Blocks the whole queue for the repeat timeout, so one failing
                                // item delays all later items in the same pass.
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(_RepeatTimeout));
                                continue;
                            }
                            lock (_Queue)
                                _Queue.RemoveAt(index);
                            // The file is deleted only after the item has left the list, so a
                            // crash before this line replays the item on the next start.
                            RemoveFile(item.FileName);
                        }
                        catch (Exception ex)
                        {
                            // A callback exception is logged and skipped without the repeat sleep;
                            // the item stays in the list for the next pass.
                            ++index;
                            _Logger.Error("Queue error {0} {1}", ex, ex.InnerException);
                            continue;
                        }
                    }
                }
            }
        }
    }
}
