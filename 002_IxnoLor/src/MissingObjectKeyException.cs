/*
 * Exception whose message names a key missing from the object store.
 */
using System;

namespace IxnoLor {
  class MissingObjectKeyException: Exception {
    public MissingObjectKeyException(string key) : base($"Key '{key}' not present in object store.") {}
  }

}
