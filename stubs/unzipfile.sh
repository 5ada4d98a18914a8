#!/bin/sh
# Stand-in for the product's unzip tool (unzipfile.exe), which can't be had here. It takes the
# downloaded zips' names, comma-separated, as one argument and extracts each into the current
# folder; an empty list does nothing.
IFS=,
for zip in $1; do
    unzip -o -q "$zip"
done
