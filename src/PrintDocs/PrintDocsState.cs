/*
 * States for the document list and the file preview that keep failure, loading and a missing file
 * apart.
 */
namespace BrareTec.PrintDocs;

/// <summary>Состояние списка документов: отказ чтения не маскируется «документов нет».</summary>
public enum PrintDocsListState {
  Loading,
  Ready,
  Failed
}

/// <summary>Состояние предпросмотра выбранного файла.</summary>
public enum PrintDocsFileState {
  Loading,
  Ready,
  NoFile,
  Failed
}
