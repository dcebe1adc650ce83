#!/bin/sh
# Stand-in for the SBA's Test.bat, which checks that batch files run: it echoes its arguments, one a line.
for argument in "$@"; do
    echo "$argument"
done
